using System;
using System.IO;

namespace Allanex.Client.Helpers
{
    public enum WatchType
    {
        Deletion,
        Creation,
        Change,
        Renaming
    }

    public class DirectoryWatcherEventArgs : EventArgs
    {
        public DirectoryWatcherEventArgs(WatchType type, string fullPath, string oldFullPath = null)
        {
            Type = type;
            FullPath = fullPath;
            OldFullPath = oldFullPath;
        }

        public WatchType Type { get; private set; }

        public string FullPath { get; private set; }

        /// <summary>
        /// The path before a renaming; null for the other kinds.
        /// </summary>
        public string OldFullPath { get; private set; }
    }

    /// <summary>
    /// Reports folders created, deleted, changed and renamed anywhere below Path. Events come on a
    /// thread of the file system watcher, not the UI thread. A folder that cannot be watched, such
    /// as a disc or some network shares, raises no events.
    /// </summary>
    public class DirectoryWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        public event EventHandler<DirectoryWatcherEventArgs> DirectoryChanged = delegate { };

        public DirectoryWatcher(string path)
        {
            Path = path;
            try
            {
                _watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.DirectoryName };
                _watcher.Created += (sender, args) => DirectoryChanged(this, new DirectoryWatcherEventArgs(WatchType.Creation, args.FullPath));
                _watcher.Deleted += (sender, args) => DirectoryChanged(this, new DirectoryWatcherEventArgs(WatchType.Deletion, args.FullPath));
                _watcher.Changed += (sender, args) => DirectoryChanged(this, new DirectoryWatcherEventArgs(WatchType.Change, args.FullPath));
                _watcher.Renamed += (sender, args) => DirectoryChanged(this, new DirectoryWatcherEventArgs(WatchType.Renaming, args.FullPath, args.OldFullPath));
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                _watcher = null;
            }
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            if (_watcher != null) _watcher.Dispose();
        }
    }
}
