// Stand-in for the WinRT Windows.System types: an address is opened by the program the system has for it.
using System.Diagnostics;
using System.Threading.Tasks;

namespace Windows.System
{
    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(global::System.Uri uri)
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return Task.FromResult(true);
        }
    }
}
