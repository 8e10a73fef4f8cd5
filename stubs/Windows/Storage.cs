// Stand-in for the WinRT Windows.Storage types: the program's cache and temporary folders under the user's local application data, as a packaged program has them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public enum StorageDeleteOption
    {
        PermanentDelete
    }

    public sealed class ApplicationData
    {
        private static readonly string PackageFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages",
            (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name);

        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalCacheFolder { get { return new StorageFolder(Path.Combine(PackageFolder, "LocalCache")); } }

        public StorageFolder TemporaryFolder { get { return new StorageFolder(Path.Combine(PackageFolder, "TempState")); } }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Directory.CreateDirectory(path);
            Path = path;
        }

        public string Path { get; }

        /// <summary>The files directly in this folder.</summary>
        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = Directory.GetFiles(Path).Select(f => new StorageFile(f)).ToList();
            return Task.FromResult(files);
        }
    }

    public sealed class StorageFile
    {
        private readonly string path;

        internal StorageFile(string path)
        {
            this.path = path;
        }

        public Task DeleteAsync(StorageDeleteOption option)
        {
            File.Delete(path);
            return Task.FromResult(0);
        }
    }
}
