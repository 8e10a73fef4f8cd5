using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allanex.Client;
using Allanex.Indexing.Index;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Xunit;

namespace Allanex.Tests
{
    /// <summary>
    /// The Dropbox and OneDrive providers as IndexTools hands them out, over a made-up account folder
    /// that the SDK stand-ins serve.
    /// </summary>
    public class CloudProviderTests : IDisposable
    {
        readonly string work = Path.Combine(Path.GetTempPath(), "cloudtests-" + Guid.NewGuid().ToString("N"));
        readonly string account;

        public CloudProviderTests()
        {
            account = Path.Combine(work, "account");
            Write("Notes/alpha.txt", "zebrafish migration notes", DateTime.UtcNow.AddHours(-2));
            Write("Notes/Sub/beta.txt", "walrus colony census", DateTime.UtcNow.AddHours(-2));
            Write("top.txt", "pelican feeding log", DateTime.UtcNow.AddHours(-2));
            System.IO.Directory.CreateDirectory(Path.Combine(account, "Photos"));
        }

        public void Dispose()
        {
            try { System.IO.Directory.Delete(work, true); } catch { }
        }

        void Write(string relative, string text, DateTime? lastWriteUtc = null)
        {
            string path = Path.Combine(account, relative);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (lastWriteUtc.HasValue)
                File.SetLastWriteTimeUtc(path, lastWriteUtc.Value);
        }

        static void Run(Provider provider, string indexDirectory, string libName)
        {
            var lib = new LibTools.LibInfo { LibName = libName };
            using (var index = new Index(lib, indexDirectory, "owner@example.org"))
            {
                provider.Reset();
                while (provider.Next(index, CancellationToken.None)) { }
                provider.Unload();
            }
        }

        /// <summary>
        /// Paths of the documents whose text holds the word.
        /// </summary>
        static List<string> Find(string indexDirectory, string word)
        {
            using (var directory = FSDirectory.Open(new DirectoryInfo(indexDirectory)))
            using (var reader = DirectoryReader.Open(directory))
            {
                var searcher = new IndexSearcher(reader);
                return searcher.Search(new TermQuery(new Term("Content", word)), 10).ScoreDocs.Select(d => searcher.Doc(d.Doc).Get("Path")).ToList();
            }
        }

        [Fact]
        public async Task DropboxAccountIsBrowsedIndexedAndOpened()
        {
            Dropbox.Api.DropboxSignIn.AccountFolder = account;
            Provider provider = IndexTools.GetProviderInstance("DropBox", true);

            Assert.True(await provider.AsyncEnsureConnection("", "", true));
            var folders = await provider.AsyncGetDirectories("");
            Assert.Equal(new[] { "Notes", "Photos" }, folders.Select(f => f.name).OrderBy(n => n));
            var sub = await provider.AsyncGetDirectories(folders.First(f => f.name == "Notes").path);
            Assert.Equal("/notes/sub", sub.Single().path);

            provider.LibName = "drop";
            provider.LibFolder = Path.Combine(work, "drop");
            string indexDirectory = Path.Combine(work, "index-drop");
            Run(provider, indexDirectory, "drop");

            Assert.Equal(new[] { "[DropBox]/notes/alpha.txt" }, Find(indexDirectory, "zebrafish"));
            Assert.Equal(new[] { "[DropBox]/notes/sub/beta.txt" }, Find(indexDirectory, "walrus"));

            string output = Path.Combine(work, "open");
            await provider.OpenFileWithProvider("[DropBox]/notes/alpha.txt", "", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(account, "Notes", "alpha.txt")), File.ReadAllBytes(Path.Combine(output, "temp", "DropBox_alpha.txt")));
        }

        [Fact]
        public async Task OneDriveSecondRunReindexesOnlyTheChangedFile()
        {
            Microsoft.Graph.AccountSignIn.AccountFolder = account;
            Provider provider = IndexTools.GetProviderInstance("OneDrive", true);
            provider.LibName = "one";
            provider.LibFolder = Path.Combine(work, "one");
            System.IO.Directory.CreateDirectory(provider.LibFolder);

            await provider.ResetProviderConnectionsAsync();
            Assert.True(await provider.AsyncEnsureConnection("", "", true));
            var folders = await provider.AsyncGetDirectories("");
            Assert.Equal(new[] { "Notes", "Photos" }, folders.Select(f => f.name.Split(' ')[0]).OrderBy(n => n));
            var sub = await provider.AsyncGetDirectories(folders.First(f => f.name.StartsWith("Notes")).path);
            Assert.StartsWith("Sub (", sub.Single().name);

            provider.scanDirectories = new List<string> { "root" };
            string indexDirectory = Path.Combine(work, "index-one");
            Run(provider, indexDirectory, "one");
            Assert.Single(Find(indexDirectory, "zebrafish"));
            Assert.Single(Find(indexDirectory, "pelican"));

            // alpha.txt changes; top.txt changes too but keeps its old time, so only a full re-read would see it
            Write("Notes/alpha.txt", "quokka sighting notes");
            Write("top.txt", "platypus feeding log", File.GetLastWriteTimeUtc(Path.Combine(account, "top.txt")));
            Run(provider, indexDirectory, "one");

            Assert.Empty(Find(indexDirectory, "zebrafish"));
            string alpha = Find(indexDirectory, "quokka").Single();
            Assert.EndsWith("/Notes/alpha.txt", alpha);
            Assert.Single(Find(indexDirectory, "pelican"));
            Assert.Empty(Find(indexDirectory, "platypus"));
            Assert.Single(Find(indexDirectory, "walrus"));

            string fileId;
            using (var directory = FSDirectory.Open(new DirectoryInfo(indexDirectory)))
            using (var reader = DirectoryReader.Open(directory))
            {
                var searcher = new IndexSearcher(reader);
                fileId = searcher.Doc(searcher.Search(new TermQuery(new Term("Path", alpha)), 1).ScoreDocs[0].Doc).Get("FileId");
            }
            Assert.NotEqual(string.Empty, await provider.GetThumbnailURLAsync(fileId));
            string output = Path.Combine(work, "open");
            await provider.OpenFileWithProvider(alpha, fileId, output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(account, "Notes", "alpha.txt")), File.ReadAllBytes(output + "\\x-livelib\\OneDrive\\alpha.txt"));
        }
    }
}
