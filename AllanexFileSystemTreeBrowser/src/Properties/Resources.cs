using System.IO;

namespace Allanex.Client.Properties
{
    /// <summary>
    /// The tree's icons, as PNG data embedded in this assembly (src/Resources).
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Favorites { get { return Load("Favorites"); } }
        internal static byte[] Data_Information { get { return Load("Data_Information"); } }
        internal static byte[] Dropbox { get { return Load("Dropbox"); } }
        internal static byte[] GoogleDrive { get { return Load("GoogleDrive"); } }
        internal static byte[] FolderDownload { get { return Load("FolderDownload"); } }
        internal static byte[] Desktop { get { return Load("Desktop"); } }
        internal static byte[] OneDrive { get { return Load("OneDrive"); } }
        internal static byte[] Folder { get { return Load("Folder"); } }
        internal static byte[] Computer { get { return Load("Computer"); } }
        internal static byte[] Folder_Connect { get { return Load("Folder_Connect"); } }
        internal static byte[] CloudLocation { get { return Load("CloudLocation"); } }

        private static byte[] Load(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Allanex.Client.Resources." + name + ".png"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
