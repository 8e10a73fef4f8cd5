// Stand-in for the Syroot.Windows.IO.KnownFolders package: the known folders the program asks for, taken from the user's profile paths.
using System;

namespace Syroot.Windows.IO
{
    public enum KnownFolderType
    {
        Links,
        SkyDrive
    }

    public class KnownFolder
    {
        private readonly KnownFolderType type;

        public KnownFolder(KnownFolderType type)
        {
            this.type = type;
        }

        public string Path
        {
            get
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (type == KnownFolderType.Links) return System.IO.Path.Combine(profile, "Links");
                // Windows names the signed-in cloud folder in this variable.
                string cloud = Environment.GetEnvironmentVariable("OneDrive");
                return string.IsNullOrEmpty(cloud) ? System.IO.Path.Combine(profile, "OneDrive") : cloud;
            }
        }
    }
}
