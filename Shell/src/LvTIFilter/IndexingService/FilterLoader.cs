using Microsoft.Win32;

namespace LvTIFilter.IndexingService
{
    /// <summary>
    /// Looks up whether Windows has a text filter (IFilter) registered for a file extension.
    /// </summary>
    public static class FilterLoader
    {
        // The interface id an extension's filter is registered under.
        private const string IFilterId = "{89BCB740-6119-101A-BCB7-00DD010655AF}";

        public static bool CheckIfIFilterAvailable(string extension)
        {
            if (ReadDefault(extension + @"\ShellEx\" + IFilterId) != null)
                return true;

            string handler = ReadDefault(extension + @"\PersistentHandler");
            return handler != null && ReadDefault(@"CLSID\" + handler + @"\PersistentAddinsRegistered\" + IFilterId) != null;
        }

        private static string ReadDefault(string subKey)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(subKey))
            {
                return key?.GetValue(null) as string;
            }
        }
    }
}
