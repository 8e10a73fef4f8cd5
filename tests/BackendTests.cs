using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Allanex.Client;
using ResultItem = Allanex.Client.LibTools.ResultItem;
using SelraNixAllanexAPI.Models;
using SelraNixServer;
using Xunit;

namespace Allanex.Tests
{
    /// <summary>
    /// Starts Azurite (from PATH) and the backend stand-in on free ports of this machine, with two
    /// accounts, and points the client at them.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        public const string Owner = "owner@test.example";
        public const string OwnerPassword = "owner-pw";
        public const string Contact = "contact@test.example";
        public const string ContactPassword = "contact-pw";

        private readonly Process azurite;
        public readonly BackendServer Server;

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public BackendFixture()
        {
            int blobPort = FreePort(), queuePort = FreePort(), tablePort = FreePort();
            azurite = Process.Start(new ProcessStartInfo("azurite",
                "--silent --skipApiVersionCheck --loose --inMemoryPersistence --blobHost 127.0.0.1 --blobPort " + blobPort
                + " --queueHost 127.0.0.1 --queuePort " + queuePort + " --tableHost 127.0.0.1 --tablePort " + tablePort)
            { UseShellExecute = false, RedirectStandardOutput = true });
            foreach (int port in new[] { blobPort, tablePort })
            {
                for (int attempt = 0; ; attempt++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) when (attempt < 240) { System.Threading.Thread.Sleep(500); }
                }
            }

            Uri blob = new Uri("http://127.0.0.1:" + blobPort + "/devstoreaccount1");
            Uri table = new Uri("http://127.0.0.1:" + tablePort + "/devstoreaccount1");
            Server = new BackendServer(FreePort(), blob, table, BackendServer.DevelopmentAccountKey);
            Server.AddAccount(Owner, OwnerPassword);
            Server.AddAccount(Contact, ContactPassword);
            Server.Start();

            SelraNix.BaseAddress = Server.Address;
            SelraNix.central_containerUri = new Uri(blob + "/central");
            SelraNix.central_tableUri = table;
        }

        public async Task SignInAsync(string email, string password)
        {
            SelraNix.SetAllanexCredidentials(email, password);
            Assert.True(await SelraNix.GetValidSessionAsync());
        }

        public void Dispose()
        {
            Server.Dispose();
            if (!azurite.HasExited) azurite.Kill();
            azurite.Dispose();
        }
    }

    public class BackendTests : IClassFixture<BackendFixture>
    {
        private readonly BackendFixture backend;

        public BackendTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public async Task SignInTakesTheRightPasswordAndRefusesAWrongOne()
        {
            await backend.SignInAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);
            Assert.Equal(BackendFixture.Owner, SelraNix.SessionInfo.email);
            Assert.Equal("Basic", SelraNix.SessionInfo.role_allanex);
            Assert.Equal(-1, SelraNix.GetUserRoleID("nobody@test.example"));

            SelraNix.SetAllanexCredidentials(BackendFixture.Owner, "wrong");
            Assert.False(await SelraNix.GetValidSessionAsync());
            Assert.Null(SelraNix.SessionInfo);
        }

        [Fact]
        public void PasswordResetWithAWrongCodeReturnsTheBackendsError()
        {
            Assert.True(SelraNix.ResetPassword(BackendFixture.Contact));
            Assert.Equal("Invalid reset code", SelraNix.ConfirmUserPW(BackendFixture.Contact, "wrong", "new-pw"));
        }

        [Fact]
        public async Task LibrarySharedWithAContactIsListedAndDownloadedThereAndGoneAfterRemoval()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string upload = Path.Combine(folder, "lib_papers.zip");
            byte[] content = Enumerable.Range(0, 5 * 1024 * 1024).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(upload, content);

            await backend.SignInAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);
            SelraNix.UploadFile(upload);
            while (SelraNix.uploadinprogress) await Task.Delay(100);
            Assert.True(SelraNix.UploadSuccessfull);
            Dictionary<string, string> libinfos = new Dictionary<string, string> { { "libname", "Papers" }, { "downloadurl", "lib_papers.zip" }, { "libnumdocs", "12" }, { "description", "Scanned papers" } };
            Assert.True(await SelraNix.InsertOrUpdateLibraryTAsync(libinfos, new List<string> { BackendFixture.Contact, "former@test.example" }, null, false));
            // Saving again without a recipient removes that recipient's share row.
            Assert.True(await SelraNix.InsertOrUpdateLibraryTAsync(libinfos, new List<string> { BackendFixture.Contact }, null, false));
            Assert.DoesNotContain(await SelraNix.GetSharedLibrariesRAsync("former@test.example"), l => l.LibName == "Papers");

            await backend.SignInAsync(BackendFixture.Contact, BackendFixture.ContactPassword);
            sharedlibinfoR shared = (await SelraNix.GetSharedLibrariesRAsync(BackendFixture.Contact)).Single(l => l.LibName == "Papers");
            Assert.Equal("12", shared.NumDocs);
            Assert.Equal("Scanned papers", shared.Description);
            Assert.True(await SelraNix.FileExistAsync(shared._dlfilename));
            string download = Path.Combine(folder, "download.zip");
            Assert.Equal(content.Length, SelraNix.DownloadFile(shared._dlfilename, download));
            while (SelraNix.downloadinprogress) await Task.Delay(100);
            Assert.True(SelraNix.downloadsuccessfull);
            Assert.Equal(content, File.ReadAllBytes(download));

            await backend.SignInAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);
            Assert.True(await SelraNix.FileDeleteAsync("lib_papers.zip"));
            Assert.True(await SelraNix.Library_DeleteEntryTAsync("Papers", BackendFixture.Owner));
            Assert.Empty(await SelraNix.GetOwnedLibrariesRAsync(BackendFixture.Owner));

            await backend.SignInAsync(BackendFixture.Contact, BackendFixture.ContactPassword);
            Assert.DoesNotContain(await SelraNix.GetSharedLibrariesRAsync(BackendFixture.Contact), l => l.LibName == "Papers");
            Assert.False(await SelraNix.FileExistAsync("lib_papers.zip"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task PediaSharedWithAContactIsListedThereWithItsItems()
        {
            await backend.SignInAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);
            Assert.True(await SelraNix.InsertOrUpdateAllanexPediaListTAsync("Reading", new List<string> { BackendFixture.Contact }, null, "Papers to read"));
            ResultItem own = new ResultItem { path = @"C:\docs\a.pdf", File = "a.pdf", addedBy = BackendFixture.Owner, enc = new byte[] { 1, 2 } };
            Assert.True(await SelraNix.InsertOrUpdateAllanexPediaItemsTAsync("Reading", new List<ResultItem> { own }, BackendFixture.Owner, null));

            await backend.SignInAsync(BackendFixture.Contact, BackendFixture.ContactPassword);
            AllanexPediaListR list = (await SelraNix.GetSharedAllanexPediaListsR(BackendFixture.Contact)).Single(l => l.PediaName == "Reading");
            Assert.Equal(BackendFixture.Owner, list.PediaOwner);
            Assert.True(await SelraNix.InsertOrUpdateSinglePediaItemAsync("Reading", BackendFixture.Owner, new ResultItem { path = @"C:\mine\b.txt", addedBy = BackendFixture.Contact }));
            List<ResultItem> items = await SelraNix.RetrieveAllSharedAllanexPediaItemsAsync(list.PediaName, list.PediaOwner, "all");
            Assert.Equal(new[] { @"C:\docs\a.pdf", @"C:\mine\b.txt" }, items.Select(i => i.path).OrderBy(p => p));
            Assert.Equal(new byte[] { 1, 2 }, items.Single(i => i.addedBy == BackendFixture.Owner).enc);

            // The owner holds their own items, so only what the contact added comes back.
            await backend.SignInAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);
            Assert.Equal(new[] { @"C:\mine\b.txt" }, (await SelraNix.RetrieveAllSharedAllanexPediaItemsAsync("Reading", BackendFixture.Owner, null)).Select(i => i.path));
            Assert.True(await SelraNix.AllanexPediaList_DeleteEntryT("Reading", BackendFixture.Owner));

            await backend.SignInAsync(BackendFixture.Contact, BackendFixture.ContactPassword);
            Assert.DoesNotContain(await SelraNix.GetSharedAllanexPediaListsR(BackendFixture.Contact), l => l.PediaName == "Reading");
            Assert.Empty(await SelraNix.RetrieveAllSharedAllanexPediaItemsAsync("Reading", BackendFixture.Owner, "all"));
        }

        [Fact]
        public async Task MailSentThroughEMailAPIIsRecordedByTheBackend()
        {
            string attachment = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(attachment, new byte[] { 1, 2, 3 });
            await backend.SignInAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);

            Assert.True(await EMailAPI.InfoEMail(new List<string> { BackendFixture.Contact }, "<p>A library\r\nfor you</p>", "Shared", true));
            Assert.True(await EMailAPI.SendEMail(new List<string> { BackendFixture.Contact }, "Copy", "<p>Copy</p>", attachment, string.Empty, "support@app.example"));

            BackendServer.Mail info = backend.Server.Mails.Single(m => m.Subject == "Shared");
            Assert.Equal(BackendFixture.Owner, info.From);
            Assert.Equal(new[] { BackendFixture.Contact }, info.Recipients);
            Assert.Equal("<p>A library\r\nfor you</p>", info.HtmlContent);
            BackendServer.Mail copy = backend.Server.Mails.Single(m => m.Subject == "Copy");
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.Attachment);
            File.Delete(attachment);
        }

        [Fact]
        public async Task ManagedLibrariesOfTheStartFileAreListedAndTheirSearchRanksArticlesByTheQuery()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, @"[{ ""_name"": ""Optics"", ""_numdocs"": ""3"", ""Articles"": [
                { ""Title"": ""Lasers"", ""Preview"": ""Coherent light"", ""Link"": ""l1"" },
                { ""Title"": ""Light and shadow"", ""Preview"": ""How light bends"", ""Link"": ""l2"" },
                { ""Title"": ""Lenses"", ""Preview"": ""Glass"", ""Link"": ""l3"" } ] },
                { ""_name"": ""Botany"", ""Articles"": [ { ""Title"": ""Light in leaves"", ""Link"": ""b1"" } ] }]");
            backend.Server.AddManagedLibraries(file);
            File.Delete(file);

            IList<MLibrary> libraries = await APIFunctions.GetManagesLibrariesAsync(BackendFixture.Owner, BackendFixture.OwnerPassword);
            Assert.Equal(new[] { "Optics", "Botany" }, libraries.Select(l => l._name));
            Assert.Equal("3", libraries[0]._numdocs);
            IAllanexJournalArticles found = await APIFunctions.GetManagedSearchAsync("Optics", "light", 10, BackendFixture.Owner, BackendFixture.OwnerPassword);
            Assert.Equal(new[] { "Light and shadow", "Lasers" }, found.Articles.Select(a => a.Title));
            Assert.Equal(2, found.FoundHits);
        }
    }
}
