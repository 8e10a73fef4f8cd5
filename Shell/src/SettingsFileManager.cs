/*
 * Keeps a copy of the per-user settings file under the local application data folder and can
 * restore one section from it. SaveSettings writes the current settings, then copies the whole
 * user configuration there. RestoreSettings runs only when that copy exists: it loads it as XML,
 * takes the section named by the settings context, writes that raw XML back into the user
 * configuration, then saves and reloads. Failures in either method are swallowed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Shell;

public static class SettingsFileManager
{
    internal static void RestoreSettings()
    {
        string backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.GetString(-694647126));
        if (!File.Exists(backupPath))
        {
            return;
        }

        Allanex.Client.Properties.Settings defaultSettings = Allanex.Client.Properties.Settings.Default;
        try
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            string sectionName = Allanex.Client.Properties.Settings.Default.Context[StringDecoder.GetString(-694647223)].ToString();
            XElement el = XDocument.Load(backupPath).Element(StringDecoder.GetString(-694647175)).Element(StringDecoder.GetString(-694647187)).Element(sectionName);
            configuration.GetSectionGroup(StringDecoder.GetString(-694647187)).Sections[sectionName].SectionInformation.SetRawXml(el.ToString());
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(StringDecoder.GetString(-694647187));
            defaultSettings.Reload();
            return;
        }
        catch (Exception)
        {
            // Any missing element or configuration error lands here, and settings are still
            // reloaded from whatever the configuration currently holds.
            defaultSettings.Reload();
            return;
        }
    }

    internal static void SaveSettings()
    {
        string backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringDecoder.GetString(-694647126));
        // Saving first makes the copied file include the values just changed.
        Allanex.Client.Properties.Settings.Default.Save();
        try
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            configuration.SaveAs(backupPath);
        }
        catch
        {
        }
    }
}
