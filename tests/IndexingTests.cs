using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allanex.Client;
using Allanex.Client.Protocols;
using Allanex.Indexing.Index;
using Xunit;

namespace Allanex.Tests
{
    /// <summary>
    /// A temporary index folder and folder of made-up files, with libraries registered as the shell
    /// registers them and indexed through IndexTools.BeginIndexing.
    /// </summary>
    internal sealed class TempLibraries : IDisposable
    {
        public readonly string Root;
        public readonly string IndexFolder;

        public TempLibraries()
        {
            Root = Path.Combine(Path.GetTempPath(), "allanex-" + Guid.NewGuid().ToString("N"));
            IndexFolder = Path.Combine(Root, "index");
            Directory.CreateDirectory(IndexFolder);
        }

        public string Write(string folder, string name, string text)
        {
            string path = Path.Combine(Root, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public LibTools.LibInfo Register(string libName, string folder, string includePattern = @"\.txt$")
        {
            LibTools.LibInfo info = new LibTools.LibInfo
            {
                LibName = libName,
                isInternal = true,
                ExludeFilePattern = includePattern,
                Provider = AllanexProvider.ProviderID,
                ContactEmail = "owner@example.com",
                ReIndexInterval = 24
            };
            info.FoldersToIndex.Add(Path.Combine(Root, folder));
            LibTools.AddXMLLibInfos(info, IndexFolder);
            LibTools.SaveLibInfo(info, IndexFolder);
            return info;
        }

        /// <summary>
        /// Runs the indexing of the library to its end and returns what the end event reports.
        /// </summary>
        public IndexTools.IndexingEventArgs Index(string libName, Action<IndexTools.FileCustomEventArgs> onFile = null)
        {
            IndexTools.IndexingEventArgs ended = null;
            EventHandler<IndexTools.IndexingEventArgs> onEnd = (s, e) => { if (e.IndexingIndex._activeLib.LibName == libName) ended = e; };
            EventHandler<IndexTools.FileCustomEventArgs> onDocumented = (s, e) => onFile?.Invoke(e);
            IndexTools.IndexingStateChanged += onEnd;
            IndexTools.FileDocumented += onDocumented;
            try
            {
                Assert.True(IndexTools.BeginIndexing(libName, IndexFolder, 2, IndexFolder, false).Wait(TimeSpan.FromMinutes(2)));
            }
            finally
            {
                IndexTools.IndexingStateChanged -= onEnd;
                IndexTools.FileDocumented -= onDocumented;
            }
            LibTools.force_reopen_indexreader = true;
            return ended;
        }

        public string Folder(string libName)
        {
            return Path.Combine(IndexFolder, libName);
        }

        public List<LibTools.ResultItem> Search(string query, params string[] libNames)
        {
            long elapsed = 0;
            return LibTools.SearchMLT2(query, libNames.Select(Folder).ToList(), 20, ref elapsed, string.Empty, false, false, -99);
        }

        public void Dispose()
        {
            LibTools.CloseMainIndexReaderSearcher();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    [CollectionDefinition("Allanex libraries", DisableParallelization = true)]
    public class AllanexLibrariesCollection
    {
    }

    [Collection("Allanex libraries")]
    public class IndexingTests
    {
        [Fact]
        public void IndexedFilesLandInTheIndexWithTheirText()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("docs", "alpha.txt", "The quartz crystal report.");
                libs.Write(Path.Combine("docs", "sub"), "beta.txt", "Meadow notes in a subfolder.");
                libs.Register("Lib", "docs");

                IndexTools.IndexingEventArgs run = libs.Index("Lib");

                Assert.Equal(2, run.IndexingIndex.documentsAdded);
                Assert.Equal(Index.IndexState.Stopped, run.IndexingIndex.State);
                Assert.Equal(2, IndexTools.CountOfIndex2(libs.Folder("Lib")));
                LibTools.ResultItem hit = Assert.Single(libs.Search("meadow", "Lib"));
                Assert.Equal("beta.txt", hit.File);
                Assert.Equal("Meadow notes in a subfolder.", Provider.Decompress(IndexTools.GetEncTextDoc(hit.LuceneDocID)));
                // the stored text of a document with no text and no file name, as New makes it
                Assert.Equal(string.Empty, Provider.Decompress(Provider.Compress(Provider.GetBytes(string.Empty, 1000, System.Text.Encoding.UTF8))));
            }
        }

        [Fact]
        public void ARunAgainSkipsUnchangedFilesAndReplacesChangedOnes()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("docs", "kept.txt", "Unchanged lantern text.");
                string changed = libs.Write("docs", "changed.txt", "Old harbour text.");
                libs.Register("Lib", "docs");
                libs.Index("Lib");

                Assert.Equal(0, libs.Index("Lib").IndexingIndex.documentsAdded);

                File.WriteAllText(changed, "New orchard text.");
                File.SetLastWriteTime(changed, DateTime.Now.AddMinutes(1));
                Assert.Equal(1, libs.Index("Lib").IndexingIndex.documentsAdded);

                Assert.Equal(2, IndexTools.CountOfIndex2(libs.Folder("Lib")));
                Assert.Empty(libs.Search("harbour", "Lib"));
                Assert.Equal("changed.txt", Assert.Single(libs.Search("orchard", "Lib")).File);
            }
        }

        [Fact]
        public void AFileOutsideTheIncludePatternIsNotIndexed()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("docs", "notes.txt", "Included walnut text.");
                libs.Write("docs", "notes.log", "Excluded walnut text.");
                libs.Register("Lib", "docs", @"\.txt$");

                libs.Register("Default", "docs", string.Empty);

                Assert.Equal(1, libs.Index("Lib").IndexingIndex.documentsAdded);
                Assert.Equal("notes.txt", Assert.Single(libs.Search("walnut", "Lib")).File);
                // without a pattern of its own a library takes the provider's default one
                Assert.Equal(1, libs.Index("Default").IndexingIndex.documentsAdded);
                Assert.Equal("notes.txt", Assert.Single(libs.Search("walnut", "Default")).File);
            }
        }

        [Fact]
        public void AnInterruptStopsARun()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                for (int i = 0; i < 60; i++)
                    libs.Write("docs", "file" + i + ".txt", "Text number " + i);
                libs.Register("Lib", "docs");

                // the shell's end handler restarts pending jobs unless the indexers were interrupted
                bool interruptedAtEnd = false;
                EventHandler<IndexTools.IndexingEventArgs> shellEnd = (s, e) => interruptedAtEnd = IndexTools.GetStatus_WaitUntilAllIndexersEnded();
                IndexTools.IndexingStateChanged += shellEnd;
                IndexTools.IndexingEventArgs run;
                try
                {
                    run = libs.Index("Lib", e => IndexTools.InterruptIndexing());
                }
                finally
                {
                    IndexTools.IndexingStateChanged -= shellEnd;
                }

                Assert.True(interruptedAtEnd);
                Assert.True(run.IndexingIndex.WasCancellationRequested);
                Assert.True(run.IndexingIndex.documentsAdded < 60);
                Assert.False(IndexTools.Indexing);
                Assert.False(IndexTools.GetStatus_WaitUntilAllIndexersEnded());
                Assert.Empty(IndexTools.NamesOfIndexingLibs);
            }
        }

        [Fact]
        public void ClearingTheIndexAfterAnInterruptMakesTheNextRunIndexEveryFile()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                for (int i = 0; i < 30; i++)
                    libs.Write(Path.Combine("docs", "f" + i / 10), "file" + i + ".txt", "Text number " + i);
                libs.Register("Lib", "docs");
                int files = 0;
                IndexTools.IndexingEventArgs stopped = libs.Index("Lib", e => { if (++files == 15) IndexTools.InterruptIndexing(); });
                Assert.NotEmpty(stopped.IndexingIndex.IndexedDirsCache.FinishedDir);
                // the directory cache as the shell's end handler saves it for a stopped run
                using (FileStream stream = File.Create(Path.Combine(libs.IndexFolder, "Lib.ngx")))
                    ProtoBuf.Serializer.Serialize(stream, stopped.IndexingIndex.IndexedDirsCache);

                LibTools.ClearIndex(libs.IndexFolder, "Lib");

                Assert.Equal(30, libs.Index("Lib").IndexingIndex.documentsAdded);
            }
        }

        [Fact]
        public void ARunIndexesTheFoldersLastSaved()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("old", "a.txt", "Heron sighting.");
                libs.Write("new", "b.txt", "Heron nest.");
                // the library editor edits a copy of the listed library and saves it
                LibTools.LibInfo edited = new LibTools.LibInfo(libs.Register("Lib", "old"));
                edited.FoldersToIndex.Clear();
                edited.FoldersToIndex.Add(Path.Combine(libs.Root, "new"));
                LibTools.SaveLibInfo(edited, libs.IndexFolder);

                libs.Index("Lib");

                Assert.Equal("b.txt", Assert.Single(libs.Search("heron", "Lib")).File);
                // the shell's end handler saves the listed library back
                Assert.Equal(Path.Combine(libs.Root, "new"), LibTools.AvailableLibs.Single(l => l.LibName == "Lib").FoldersToIndex[0]);
            }
        }

        [Fact]
        public void ARunAfterAnInterruptSkipsTheFoldersAlreadyFinished()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write(Path.Combine("docs", "done"), "a.txt", "Finished folder.");
                libs.Write(Path.Combine("docs", "open"), "b.txt", "Open folder.");
                libs.Register("Lib", "docs");
                // the directory cache as the shell saves it when a run was interrupted
                Index.DirsCache cache = new Index.DirsCache();
                cache.FinishedDir.TryAdd(Path.Combine(libs.Root, "docs", "done"), 1);
                using (FileStream stream = File.Create(Path.Combine(libs.IndexFolder, "Lib.ngx")))
                    ProtoBuf.Serializer.Serialize(stream, cache);

                Assert.Equal(1, libs.Index("Lib").IndexingIndex.documentsAdded);
                Assert.Equal("b.txt", Assert.Single(libs.Search("folder", "Lib")).File);
            }
        }
    }
}
