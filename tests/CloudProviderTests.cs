using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allanex.Client;
using Allanex.Indexing.Index;
using Xunit;

namespace Allanex.Tests
{
    /// <summary>
    /// Dropbox and OneDrive libraries as the setup window creates them and the editor gives them
    /// folders, indexed through IndexTools.BeginIndexing over a made-up account folder that the
    /// SDK stand-ins serve.
    /// </summary>
    [Collection("Allanex libraries")]
    public class CloudProviderTests
    {
        /// <summary>
        /// The account: Notes and Science are picked, Photos is not; server.log and the newsletter
        /// are left out by the name patterns.
        /// </summary>
        static string WriteAccount(TempLibraries libs)
        {
            libs.Write(Path.Combine("account", "Notes"), "alpha.txt", "zebrafish migration notes");
            libs.Write(Path.Combine("account", "Notes", "Sub"), "beta.txt", "walrus colony census");
            libs.Write(Path.Combine("account", "Notes"), "server.log", "zebrafish server log");
            libs.Write(Path.Combine("account", "Science"), "gamma.txt", "quasar spectrum notes");
            libs.Write(Path.Combine("account", "Science"), "Newsletter-june.txt", "quasar newsletter");
            libs.Write(Path.Combine("account", "Photos"), "top.txt", "pelican feeding log");
            return Path.Combine(libs.Root, "account");
        }

        /// <summary>
        /// Switches the source on as the setup window does (provider ID from IndexTools.Providers,
        /// the shared provider signed in), saves the folders the editor's folder dialog offers
        /// (all but Photos), registers the library and indexes it.
        /// </summary>
        static async Task<LibTools.LibInfo> CreateAndIndex(TempLibraries libs, string providerNamePart)
        {
            string id = IndexTools.Providers.Single(p => p.Contains(providerNamePart));
            var lib = new LibTools.LibInfo { LibName = id + ".Library", Provider = id, isInternal = true, SaveText = true, ContactEmail = "owner@example.com", ReIndexInterval = 24 };
            lib.ExludeFilePattern = @"\.pdf$|\.doc$|\.docx$|\.txt$"; // the setting IncludeFileRegEx as it comes
            Provider shared = IndexTools.GetProvider(id) as Provider;
            shared.LibFolder = libs.Folder(lib.LibName);
            shared.LibName = lib.LibName;
            // on Windows the reset's sync token file (LibFolder + "\\SyncTokenCache") creates the folder
            Directory.CreateDirectory(shared.LibFolder);
            await shared.ResetProviderConnectionsAsync();
            Assert.True(await shared.AsyncEnsureConnection("", "", false));

            foreach (Provider.Folder folder in await shared.AsyncGetDirectories(""))
                if (!folder.name.StartsWith("Photos"))
                    lib.FoldersToIndex.Add(folder.path);
            LibTools.AddXMLLibInfos(lib, libs.IndexFolder);
            LibTools.SaveLibInfo(lib, libs.IndexFolder);
            libs.Index(lib.LibName);
            return lib;
        }

        static void AssertFoundInBothFolders(TempLibraries libs, string libName)
        {
            Assert.Equal("alpha.txt", Assert.Single(libs.Search("zebrafish", libName)).File);
            Assert.Equal("beta.txt", Assert.Single(libs.Search("walrus", libName)).File);
            Assert.Equal("gamma.txt", Assert.Single(libs.Search("quasar", libName)).File);
            Assert.Empty(libs.Search("pelican", libName));
        }

        [Fact]
        public async Task DropboxLibraryIndexesItsFoldersAndOpensAHit()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                string account = WriteAccount(libs);
                Dropbox.Api.DropboxSignIn.AccountFolder = account;
                LibTools.LibInfo lib = await CreateAndIndex(libs, "DropBox");

                AssertFoundInBothFolders(libs, lib.LibName);
                LibTools.ResultItem hit = libs.Search("walrus", lib.LibName).Single();
                Assert.Equal("[DropBox]/notes/sub/beta.txt", hit.path);
                string output = Path.Combine(libs.Root, "open");
                await IndexTools.GetProviderInstance(lib.Provider, false).OpenFileWithProvider(hit.path, hit.FileId, output);
                Assert.Equal(File.ReadAllBytes(Path.Combine(account, "Notes", "Sub", "beta.txt")), File.ReadAllBytes(Path.Combine(output, "temp", "DropBox", "notes", "sub", "beta.txt")));
                // a file of the same name in another folder opens its own copy
                libs.Write(Path.Combine("account", "Science"), "beta.txt", "beta of the science folder");
                await IndexTools.GetProviderInstance(lib.Provider, false).OpenFileWithProvider("[DropBox]/science/beta.txt", "", output);
                Assert.Equal("beta of the science folder", File.ReadAllText(Path.Combine(output, "temp", "DropBox", "science", "beta.txt")));
            }
        }

        [Fact]
        public async Task OneDriveLibraryIndexesItsFoldersAndASecondRunOnlyTheChangedFile()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                string account = WriteAccount(libs);
                Microsoft.Graph.AccountSignIn.AccountFolder = account;
                LibTools.LibInfo lib;
                // emu.txt is held open, so its download fails in the first run; the second run must still fetch it
                using (File.Open(libs.Write(Path.Combine("account", "Notes"), "emu.txt", "emu nesting notes"), FileMode.Open, FileAccess.Read, FileShare.None))
                    lib = await CreateAndIndex(libs, "OneDrive");
                AssertFoundInBothFolders(libs, lib.LibName);
                Assert.Empty(libs.Search("emu", lib.LibName));

                // alpha.txt changes; gamma.txt changes too but keeps its old time, so only a full re-read would see it
                string gamma = Path.Combine(account, "Science", "gamma.txt");
                DateTime gammaTime = File.GetLastWriteTimeUtc(gamma);
                File.WriteAllText(Path.Combine(account, "Notes", "alpha.txt"), "quokka sighting notes");
                File.SetLastWriteTimeUtc(Path.Combine(account, "Notes", "alpha.txt"), DateTime.UtcNow.AddMinutes(1)); // past the first run's delta, whatever the clock's grain
                File.WriteAllText(gamma, "platypus spectrum notes");
                File.SetLastWriteTimeUtc(gamma, gammaTime);
                libs.Write(Path.Combine("account", "Science"), "alpha.txt", "kiwi burrow notes");
                libs.Index(lib.LibName);

                Assert.Empty(libs.Search("zebrafish", lib.LibName));
                LibTools.ResultItem hit = Assert.Single(libs.Search("quokka", lib.LibName));
                Assert.EndsWith("/Notes/alpha.txt", hit.path);
                Assert.Empty(libs.Search("platypus", lib.LibName));
                Provider shared = IndexTools.GetProviderInstance(lib.Provider, false);
                Assert.NotEqual(string.Empty, await shared.GetThumbnailURLAsync(hit.FileId));
                string output = Path.Combine(libs.Root, "open");
                await shared.OpenFileWithProvider(hit.path, hit.FileId, output);
                Assert.Equal("quokka sighting notes", File.ReadAllText(output + "\\x-livelib\\OneDrive\\" + hit.FileId.Split(',')[1] + "\\alpha.txt"));
                Assert.Single(libs.Search("emu", lib.LibName));

                // the alpha.txt of another folder opens its own copy
                LibTools.ResultItem other = Assert.Single(libs.Search("kiwi", lib.LibName));
                await shared.OpenFileWithProvider(other.path, other.FileId, output);
                Assert.Equal("kiwi burrow notes", File.ReadAllText(output + "\\x-livelib\\OneDrive\\" + other.FileId.Split(',')[1] + "\\alpha.txt"));
                // without an output path the copy goes below the working folder
                await shared.OpenFileWithProvider(hit.path, hit.FileId);
                Assert.Equal("quokka sighting notes", File.ReadAllText(Path.Combine("x-livelib", "OneDrive", hit.FileId.Split(',')[1], "alpha.txt")));
                Directory.Delete("x-livelib", true);
            }
        }

        [Fact]
        public async Task OneDriveFilesThatAStoppedOrResumedRunLeftAreIndexedLater()
        {
            using (TempLibraries libs = new TempLibraries())
            {
                string account = WriteAccount(libs);
                string alpha = Path.Combine(account, "Notes", "alpha.txt");
                File.SetLastWriteTimeUtc(alpha, DateTime.UtcNow.AddHours(-1));
                Microsoft.Graph.AccountSignIn.AccountFolder = account;
                // the first run is stopped as it starts on its first folder
                EventHandler<IndexTools.FileCustomEventArgs> stop = (s, e) => { if (e.Message.Contains(" indexing: ")) IndexTools.InterruptIndexing(); };
                IndexTools.AddMessage += stop;
                LibTools.LibInfo lib;
                try
                {
                    lib = await CreateAndIndex(libs, "OneDrive");
                }
                finally
                {
                    IndexTools.AddMessage -= stop;
                }
                libs.Index(lib.LibName);
                AssertFoundInBothFolders(libs, lib.LibName);

                // a run resumed with every folder finished skips them; the change it skipped is indexed by the run after it
                File.WriteAllText(alpha, "quokka sighting notes");
                Index.DirsCache cache = new Index.DirsCache();
                foreach (string folder in lib.FoldersToIndex)
                    cache.FinishedDir.TryAdd(folder, 1);
                string ngx = Path.Combine(libs.IndexFolder, lib.LibName + ".ngx");
                using (FileStream stream = File.Create(ngx))
                    ProtoBuf.Serializer.Serialize(stream, cache);
                libs.Index(lib.LibName);
                File.Delete(ngx); // as the shell does after a finished run
                libs.Index(lib.LibName);
                Assert.Equal("alpha.txt", Assert.Single(libs.Search("quokka", lib.LibName)).File);
            }
        }
    }
}
