using System;
using System.Collections.Concurrent;
using System.IO;
using Allanex.Client.Helpers;
using Xunit;

namespace Allanex.Tests
{
    public class DirectoryWatcherTests
    {
        // The folder tree follows folders made, renamed and removed below a watched drive.
        [Fact]
        public void ReportsFoldersCreatedRenamedAndDeleted()
        {
            string root = Path.Combine(Path.GetTempPath(), "DirectoryWatcherTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var events = new BlockingCollection<DirectoryWatcherEventArgs>();
            try
            {
                using (var watcher = new DirectoryWatcher(root))
                {
                    watcher.DirectoryChanged += (sender, args) => { if (args.Type != WatchType.Change) events.Add(args); };
                    string created = Path.Combine(root, "made");
                    string renamed = Path.Combine(root, "renamed");

                    Directory.CreateDirectory(created);
                    DirectoryWatcherEventArgs creation = Next(events);
                    Assert.Equal(WatchType.Creation, creation.Type);
                    Assert.Equal(created, creation.FullPath);

                    Directory.Move(created, renamed);
                    DirectoryWatcherEventArgs renaming = Next(events);
                    Assert.Equal(WatchType.Renaming, renaming.Type);
                    Assert.Equal(created, renaming.OldFullPath);
                    Assert.Equal(renamed, renaming.FullPath);

                    Directory.Delete(renamed);
                    DirectoryWatcherEventArgs deletion = Next(events);
                    Assert.Equal(WatchType.Deletion, deletion.Type);
                    Assert.Equal(renamed, deletion.FullPath);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        private static DirectoryWatcherEventArgs Next(BlockingCollection<DirectoryWatcherEventArgs> events)
        {
            DirectoryWatcherEventArgs args;
            Assert.True(events.TryTake(out args, TimeSpan.FromSeconds(10)), "no event reported");
            return args;
        }
    }
}
