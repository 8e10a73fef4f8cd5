using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Allanex.Client;
using Allanex.Indexing.Index;
using Xunit;

namespace Allanex.Tests
{
    [Collection("Allanex libraries")]
    public class LibrariesTests
    {
        [Fact]
        public void AWordOfAFileFindsItWithItsStoredText()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                string path = libs.Write("docs", "voyage.txt", "Log of the schooner voyage across the bay.");
                libs.Write("docs", "other.txt", "Unrelated text.");
                libs.Register("Lib", "docs");
                libs.Index("Lib");

                LibTools.ResultItem hit = Assert.Single(libs.Search("schooner", "Lib"));

                Assert.Equal(path, hit.path);
                Assert.Equal("voyage.txt", hit.File);
                Assert.Equal("Lib", hit.LibraryName);
                Assert.Equal("owner@example.com", hit.OwnerEMail);
                Assert.Equal("Log of the schooner voyage across the bay.", Provider.Decompress(hit.enc));
                Assert.Contains("schooner", hit.snippet);
                Assert.Equal(1, LibTools.CentralresulthitsCount());
            }
        }

        [Fact]
        public void ASearchOverTwoLibrariesReturnsHitsOfBoth()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("one", "first.txt", "Copper kettle in the first library.");
                libs.Write("two", "second.txt", "Copper wire in the second library.");
                libs.Register("One", "one");
                libs.Register("Two", "two");
                libs.Index("One");
                libs.Index("Two");

                List<LibTools.ResultItem> hits = libs.Search("copper", "One", "Two");

                Assert.Equal(new[] { "One", "Two" }, hits.Select(h => h.LibraryName).OrderBy(n => n));
                foreach (LibTools.ResultItem hit in hits)
                    Assert.Contains("Copper", Provider.Decompress(IndexTools.GetEncTextDoc(hit.LuceneDocID)));
            }
        }

        [Fact]
        public void AQueryMatchingNothingFindsNoneAndAnEmptyQueryIsRefused()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("docs", "a.txt", "Some text.");
                libs.Register("Lib", "docs");
                libs.Index("Lib");

                Assert.Empty(libs.Search("zeppelin", "Lib"));
                Assert.Empty(libs.Search(string.Empty, "Lib"));
                // an operator alone is no query either
                Assert.Empty(libs.Search("AND", "Lib"));
                Assert.Empty(libs.Search("telescope AND", "Lib"));
                Assert.Equal(0, LibTools.CentralresulthitsCount());
            }
        }

        [Fact]
        public void MoreLikeADocumentFindsTheSimilarOnes()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                string source = libs.Write("docs", "source.txt", "Glacier melting rates in alpine valleys.");
                libs.Write("docs", "similar.txt", "Alpine glacier studies and melting.");
                libs.Write("docs", "other.txt", "Recipes for bread.");
                libs.Register("Lib", "docs");
                libs.Index("Lib");
                List<string> folders = new List<string> { libs.Folder("Lib") };
                long elapsed = 0;

                // by a document's text, as MainWindow2.SimilarDocuments.cs passes it
                List<LibTools.ResultItem> byText = LibTools.SearchMLT2(string.Empty, folders, 20, ref elapsed, "glacier melting", false, false, -99);
                // by a document of the index, as MainWindow2.FileDrop.cs passes a hit's path
                List<LibTools.ResultItem> byPath = LibTools.SearchMLT2(source, folders, 20, ref elapsed, string.Empty, false, false, -99);

                Assert.Equal(new[] { "similar.txt", "source.txt" }, byText.Select(h => h.File).OrderBy(f => f));
                Assert.Equal(new[] { "similar.txt", "source.txt" }, byPath.Select(h => h.File).OrderBy(f => f));
            }
        }

        [Fact]
        public void FillUpResultsListsReturnsTheRestOfTheHits()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                for (int i = 0; i < 3; i++)
                    libs.Write("docs", "doc" + i + ".txt", "Pepper " + i);
                libs.Register("Lib", "docs");
                libs.Index("Lib");
                long elapsed = 0;

                List<LibTools.ResultItem> first = LibTools.SearchMLT2("pepper", new List<string> { libs.Folder("Lib") }, 1, ref elapsed, string.Empty, false, false, 2);
                Assert.Single(first);
                Assert.Equal(3, LibTools.CentralresulthitsCount());
                Assert.Equal(2, LibTools._hits.Count);

                List<LibTools.ResultItem> rest = LibTools.FillUpResultsLists(ref elapsed);

                Assert.Equal(3, first.Concat(rest).Select(h => h.File).Distinct().Count());
                Assert.Equal(LibTools.CentralresulthitsCount(), LibTools.LoadedDocsIncludingDoubles);
            }
        }

        [Fact]
        public void ASavedLibraryIsListedAfterAReload()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Register("Mine", "docs", @"\.md$");
                LibTools.LibInfo team = new LibTools.LibInfo { LibName = "Team", isTeam = true, LibFolder = Path.Combine(libs.Root, "share") };
                LibTools.SaveLibInfo(team, libs.IndexFolder);
                LibTools.LibInfo shared = new LibTools.LibInfo { LibName = "Shared", isInternal = false };
                LibTools.SaveLibInfo(shared, libs.IndexFolder);

                LibTools.LoadAvailableTeamLibraries(libs.IndexFolder, null);

                LibTools.LibInfo mine = LibTools.AvailableLibs.Single(l => l.LibName == "Mine");
                Assert.Equal(@"\.md$", mine.ExludeFilePattern);
                Assert.Equal(Path.Combine(libs.Root, "docs"), mine.FoldersToIndex[0]);
                Assert.Equal("owner@example.com", mine.ContactEmail);
                Assert.Equal("Shared", LibTools.AvailableLibsExtern.Single().LibName);
                Assert.Equal("Team", LibTools.AvailableLibsTeamNotAvailable.Single().LibName);
                Assert.Empty(LibTools.AvailableLibsTeam);
            }
        }

        [Fact]
        public void AClearedLibraryYieldsNoHits()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("docs", "a.txt", "Marble statue.");
                libs.Register("Lib", "docs");
                libs.Index("Lib");
                Assert.Single(libs.Search("marble", "Lib"));

                LibTools.ClearIndex(libs.IndexFolder, "Lib");

                Assert.Empty(libs.Search("marble", "Lib"));
            }
        }

        [Fact]
        public void RestartIndexingServicesIndexesTheLibrariesThatNeedIt()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                libs.Write("due", "a.txt", "Falcon text.");
                libs.Write("done", "b.txt", "Falcon text too.");
                libs.Register("Due", "due");
                LibTools.LibInfo done = libs.Register("Done", "done");
                done.LastModified = DateTime.Now.ToString("MM/dd/yyyy HH:mm", new System.Globalization.CultureInfo("en-US"));
                LibTools.SaveLibInfo(done, libs.IndexFolder);

                LibTools.RestartIndexingServices(0, libs.IndexFolder, false);
                for (int i = 0; i < 600 && IndexTools.Indexing; i++)
                    Thread.Sleep(100);

                Assert.Equal(1, IndexTools.CountOfIndex2(libs.Folder("Due")));
                Assert.Equal(0, IndexTools.CountOfIndex2(libs.Folder("Done")));
            }
        }

        [Fact]
        public void AnEncryptedNameIsReadBackOnlyWithItsKey()
        {
            LibTools.LibInfo info = new LibTools.LibInfo { LibName = "Lib", DownloadFileName = "lib-archive.zip" };

            Assert.Equal("lib-archive.zip", LibTools.DecryptFilename(info._dlfilename, "Lib"));
            Assert.NotEqual("lib-archive.zip", LibTools.DecryptFilename(info._dlfilename, "Other"));
            Assert.Equal("someone@example.com", Utils.DecryptStringElsaNex(Utils.EncryptStringElsaNex("someone@example.com")));
        }
    }
}
