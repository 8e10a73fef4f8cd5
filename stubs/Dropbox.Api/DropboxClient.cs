// Stand-in for the Dropbox.Api SDK (DropboxClient, Files.ListFolderAsync, Files.DownloadAsync, the Metadata types):
// the Dropbox account can't be had here, so the client serves a local folder as the account's files.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    /// <summary>
    /// Stand-in for the Dropbox sign-in: the access token it hands out names the account folder,
    /// set by <see cref="AccountFolder"/> (default: the environment variable DROPBOX_ACCOUNT_FOLDER).
    /// </summary>
    public static class DropboxSignIn
    {
        public static string AccountFolder = Environment.GetEnvironmentVariable("DROPBOX_ACCOUNT_FOLDER");

        public static Task<string> AuthorizeAsync()
        {
            if (string.IsNullOrEmpty(AccountFolder) || !Directory.Exists(AccountFolder))
                throw new UnauthorizedAccessException("No Dropbox account folder is set.");
            return Task.FromResult(Path.GetFullPath(AccountFolder));
        }
    }

    public class DropboxClient
    {
        public DropboxClient(string oauth2AccessToken)
        {
            Files = new FilesUserRoutes(oauth2AccessToken);
        }

        public FilesUserRoutes Files { get; private set; }
    }
}

namespace Dropbox.Api.Files
{
    public class FilesUserRoutes
    {
        readonly string root;

        internal FilesUserRoutes(string accountFolder)
        {
            root = accountFolder;
        }

        /// <summary>
        /// Dropbox paths are "" for the root or "/a/b", matched without regard to case.
        /// </summary>
        string LocalPath(string path)
        {
            string local = root;
            foreach (string part in (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string match = Directory.EnumerateFileSystemEntries(local)
                    .FirstOrDefault(e => string.Equals(System.IO.Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    throw new ApiException("path/not_found/: " + path);
                local = match;
            }
            return local;
        }

        Metadata ToMetadata(string local)
        {
            string relative = local.Substring(root.Length).Replace('\\', '/');
            if (Directory.Exists(local))
                return new FolderMetadata(System.IO.Path.GetFileName(local), relative);
            var info = new FileInfo(local);
            return new FileMetadata(info.Name, relative, info.LastWriteTimeUtc, (ulong)info.Length);
        }

        public Task<ListFolderResult> ListFolderAsync(string path)
        {
            return Task.Run(() =>
            {
                string local = LocalPath(path);
                if (!Directory.Exists(local))
                    throw new ApiException("path/not_folder/: " + path);
                return new ListFolderResult(Directory.EnumerateFileSystemEntries(local).Select(ToMetadata).ToList());
            });
        }

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            return Task.Run<IDownloadResponse<FileMetadata>>(() =>
            {
                string local = LocalPath(path);
                if (!System.IO.File.Exists(local))
                    throw new ApiException("path/not_file/: " + path);
                return new DownloadResponse(System.IO.File.ReadAllBytes(local));
            });
        }

        class DownloadResponse : IDownloadResponse<FileMetadata>
        {
            readonly byte[] content;

            public DownloadResponse(byte[] content)
            {
                this.content = content;
            }

            public Task<byte[]> GetContentAsByteArrayAsync()
            {
                return Task.FromResult(content);
            }

            public void Dispose()
            {
            }
        }
    }

    public interface IDownloadResponse<TResponse> : IDisposable
    {
        Task<byte[]> GetContentAsByteArrayAsync();
    }

    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }

    public class ListFolderResult
    {
        public ListFolderResult(System.Collections.Generic.IList<Metadata> entries)
        {
            Entries = entries;
        }

        public System.Collections.Generic.IList<Metadata> Entries { get; private set; }
    }

    public abstract class Metadata
    {
        protected Metadata(string name, string pathDisplay)
        {
            Name = name;
            PathLower = pathDisplay.ToLowerInvariant();
        }

        public string Name { get; private set; }
        public string PathLower { get; private set; }
        public bool IsFile { get { return this is FileMetadata; } }
        public bool IsFolder { get { return this is FolderMetadata; } }
        public FileMetadata AsFile { get { return this as FileMetadata; } }
    }

    public class FileMetadata : Metadata
    {
        public FileMetadata(string name, string pathDisplay, DateTime serverModified, ulong size) : base(name, pathDisplay)
        {
            ServerModified = serverModified;
            Size = size;
        }

        public DateTime ServerModified { get; private set; }
        public ulong Size { get; private set; }
    }

    public class FolderMetadata : Metadata
    {
        public FolderMetadata(string name, string pathDisplay) : base(name, pathDisplay)
        {
        }
    }
}
