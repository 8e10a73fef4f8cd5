using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Allanex.Client
{
    /// <summary>
    /// Turns a path on a mapped network drive into its UNC form.
    /// </summary>
    public static class MappedDriveResolver
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// A UNC path comes back unchanged; a drive that is not mapped to a share throws.
        /// </summary>
        public static string ResolveToUNC(string path)
        {
            if (path.StartsWith(@"\\"))
                return path;

            string drive = Path.GetPathRoot(path).TrimEnd('\\');
            StringBuilder remoteName = new StringBuilder(512);
            int length = remoteName.Capacity;
            int error = WNetGetConnection(drive, remoteName, ref length);
            if (error != 0)
                throw new Win32Exception(error);

            return remoteName.ToString().TrimEnd('\\') + path.Substring(drive.Length);
        }
    }
}
