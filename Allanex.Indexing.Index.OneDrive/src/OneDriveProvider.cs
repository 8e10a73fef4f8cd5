/*
 * Indexes the files of a OneDrive through Microsoft Graph and supplies folder listings, clean
 * paths, thumbnails and local copies of files to the indexing host. Items are addressed by ids of
 * the form "driveId,itemId", and an empty id means the signed-in user's drive root. Reset loads
 * the saved delta links and fills a queue of folders. Each later Next call indexes the files
 * fetched for the previous folder, then takes the next folder from the queue and fetches its
 * changed files with a Graph delta query. Delta links are kept per folder in a protobuf file under
 * LibFolder and are dropped for any folder that is not fully indexed. A static cache maps item ids
 * to clean paths and parent ids, and lookups and folder listings both fill it.
 */
using Microsoft.Graph;
using System;
using System.Threading;
using System.Windows.Forms;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using Allanex.Client;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security;
using Allanex.Indexing.Index.Parsers;
using System.Net;

namespace Allanex.Indexing.Index.OneDrive
{
    public partial class OneDriveProvider : Provider
    {
        /// <summary>
        /// Set by InitializeProvider and cleared on failed sign-in and by
        /// ResetProviderConnectionsAsync. The listing and delta methods return null while it is
        /// null.
        /// </summary>
        private GraphServiceClient graphClient;

        private DriveItem currentDrive;
        private DriveItem currentDriveRootItem;
        /// <summary>
        /// Set only by InitializeProvider. AsyncEnsureConnection reports its value even when its
        /// wait times out.
        /// </summary>
        private bool ProviderIsInitialized = false;
        /// <summary>
        /// Raised by the catch in GetDeltaItemsForFolder so its loop makes one more attempt, which
        /// then has no delta links to use.
        /// </summary>
        private bool syncTokenReset;

        /// <summary>
        /// Id of the folder whose files are fetched and waiting to be indexed. It is null between
        /// folders, and an empty string means the root, which is stored under the token key "root".
        /// </summary>
        public string currentDirectory;
        /// <summary>
        /// Delta result for currentDirectory. It is filled by one Next call and indexed by the
        /// next.
        /// </summary>
        public IEnumerable<DriveItem> currentFiles;
        /// <summary>
        /// Caches thumbnail URLs by "driveId,itemId". Only successful lookups are stored, so a miss
        /// queries Graph again on every call.
        /// </summary>
        public ConcurrentDictionary<string, string> _ThumbsDictionary = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps "root" or a folder id to the full delta link URL returned by Graph. A folder with
        /// no entry gets a full listing on its next delta request.
        /// </summary>
        private OneDriveSyncTokenStore _SyncTokenStore = new OneDriveSyncTokenStore { SyncToken = new Dictionary<string, string>() };
        public DateTime FirstLastWriteTime = DateTime.MinValue;
        /// <summary>
        /// Filled from scanDirectories by Reset and drained one folder per Next call.
        /// </summary>
        private Queue<string> scanDirs = new Queue<string>();
        public long scannedfilescount = 0;
        FileParser _Parser;

        public OneDriveProvider()
        {

        }

        /// <summary>
        /// Static, so every provider instance shares it. Keys are "driveId,itemId". TryAdd keeps
        /// the first entry stored for an id, so a later rename or move is not reflected.
        /// </summary>
        private static ConcurrentDictionary<String, ItemLocation> ItemLocations = new ConcurrentDictionary<string, ItemLocation>();

        GraphServiceClient GetGraphClient()
        {
            return graphClient;
        }

        void SetGraphClient(GraphServiceClient value)
        {
            graphClient = value;
        }

        DriveItem GetCurrentDrive()
        {
            return currentDrive;
        }

        void SetCurrentDrive(DriveItem value)
        {
            currentDrive = value;
        }

        DriveItem GetCurrentDriveRootItem()
        {
            return currentDriveRootItem;
        }

        void SetCurrentDriveRootItem(DriveItem value)
        {
            currentDriveRootItem = value;
        }

        public override string Status { get { if (currentDirectory != null) { return currentDirectory; } else { return String.Empty; } } }
        public override string Type { get { return "OneDrive"; } }

        /// <summary>
        /// Sends one GET for the user's OneNote notebooks and returns the raw JSON body on a
        /// success status, otherwise a fixed message string. The bearer token is whatever
        /// AuthenticationHelper holds at call time.
        /// </summary>
        public static async Task<String> GetNotebooks()
        {
            using HttpClient httpClient = new HttpClient();
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/onenote/notebooks");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthenticationHelper.TokenForUser);
            string responseDetails = null;
            using HttpResponseMessage response = await httpClient.SendAsync(request);
            responseDetails = response.ToString();
            string jsonResponse = await response.Content.ReadAsStringAsync();
            responseDetails = responseDetails + Environment.NewLine + Environment.NewLine + jsonResponse;
            if (!response.IsSuccessStatusCode)
            {
                return "Bad Response Sent back from server:";
            }
            else
            {
                return jsonResponse;
            }
        }

        /// <summary>
        /// Signs out, then empties the delta links and writes the empty store to disk so every
        /// folder is listed in full after reconnecting. The client is dropped so listing methods
        /// return null until AsyncEnsureConnection runs again. Nothing here awaits, so the whole
        /// method runs synchronously.
        /// </summary>
        public override async Task ResetProviderConnectionsAsync()
        {
            try
            {
                AuthenticationHelper.SignOut();
                this._SyncTokenStore.SyncToken.Clear();
                WriteSyncTokenFile();
                SetGraphClient(null);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the drive-relative path for an id, looking it up in Graph and caching it on a
        /// miss. Example: ParentReference.Path "/drive/root:/Docs" with Name "a.pdf" gives
        /// "/drive/root:/Docs/a.pdf", and the part after the colon is "/Docs/a.pdf". Any failure
        /// returns the fixed message instead and caches nothing, so the next call tries again.
        /// </summary>
        public async Task<string> GetDriveObjectCleanPath(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) { return itemId; }
            ItemLocation location;
            string cleanPath = itemId;
            if (!ItemLocations.TryGetValue(itemId, out location))
            { 
                try
                {
                    // An id without a comma throws IndexOutOfRangeException at the next line, and
                    // the catch below turns that into the message string.
                    string[] idParts = itemId.Split(',');
                    string driveid = idParts[0];
                    string driveItemId = idParts[1];

                    var item = await GetGraphClient().Drives[driveid].Items[driveItemId].Request().GetAsync();
                    string apiPath = item.ParentReference.Path + "/" + item.Name;
                    // IndexOf returns -1 when there is no colon, so Substring(0) keeps the whole
                    // path.
                    cleanPath = apiPath.Substring(apiPath.IndexOf(':') + 1);
                    location = new ItemLocation();
                    location.CleanPath(cleanPath);
                    location.ParentId(item.ParentReference.DriveId + "," + item.ParentReference.Id);
                    // If another caller added the id first, TryAdd fails and this call still
                    // returns its own freshly built location.
                    ItemLocations.TryAdd(itemId, location);
                    return location.CleanPath();

                }
                catch (Exception)
                {
                    return "Can't determine Clean Path";
                }
            }
            else
            {
                return location.CleanPath();
            }           
        }

        /// <summary>
        /// Same lookup and caching as GetDriveObjectCleanPath, but it returns the parent as
        /// "driveId,parentItemId" so the result can be passed back in as an id. Nothing is caught
        /// here: a malformed id or a Graph error propagates to the caller.
        /// </summary>
        public override async Task<string> GetParentFolder(string fid)
        {
            ItemLocation location;

            if (!ItemLocations.TryGetValue(fid, out location))
            {
                string[] idParts = fid.Split(',');
                string driveid = idParts[0];
                string driveItemId = idParts[1];

                var item = await GetGraphClient().Drives[driveid].Items[driveItemId].Request().GetAsync();
                string apiPath = item.ParentReference.Path + "/" + item.Name;
                string cleanPath = apiPath.Substring(apiPath.IndexOf(':') + 1);
                location = new ItemLocation();
                location.CleanPath(cleanPath);
                location.ParentId(item.ParentReference.DriveId + "," + item.ParentReference.Id);
                ItemLocations.TryAdd(fid, location);
                return location.ParentId();
            }
            else
            {
                return location.ParentId();
            }
        }

        /// <summary>
        /// Races InitializeProvider against a 180-second timer and returns the flag when either
        /// finishes. On timeout the result is usually false, but sign-in keeps running and may set
        /// the flag later.
        /// </summary>
        public override async Task<bool> AsyncEnsureConnection(string user, string upw, bool silent = false)
        {
            if (Utils.isOnline == false) { }

            // AuthenticationHelper needs the library folder before any sign-in attempt.
            AuthenticationHelper.LibFolder = LibFolder;
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(180));
            var tcs = new TaskCompletionSource<object>();
            cts.Token.Register(() => tcs.TrySetResult(null));
            await Task.WhenAny(InitializeProvider(silent), tcs.Task);
            return ProviderIsInitialized;

        }

        /// <summary>
        /// Downloads the whole file into memory through the item's parent drive id. Any failure
        /// returns null, which Next treats as a failed download for the folder.
        /// </summary>
        public async Task<byte[]> GetFileBytes(DriveItem fileItem)
        {
            try
            {
                using (var stream = await GetGraphClient().Drives[fileItem.ParentReference.DriveId].Items[fileItem.Id].Content.Request().GetAsync())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Returns a cached or freshly fetched URL for the first thumbnail set at size "large". An
        /// empty id, an id without a comma, a missing item, any other Graph service error, or a
        /// null result all give an empty string. Exceptions of other types propagate.
        /// </summary>
        public override async Task<String> GetThumbnailURLAsync(string fID)
        {
            if (string.IsNullOrEmpty(fID)) { return string.Empty; }
            string itemId = null, driveId = string.Empty, thumbsize = "large";

            if (!string.IsNullOrWhiteSpace(fID))
            {
                string[] idParts = fID.Split(',');
                try
                {
                    driveId = idParts[0];
                    itemId = idParts[1];
                }
                catch
                {
                    return string.Empty;
                }
            }

            string cachedUrl = string.Empty;
            // The cache is checked only after the id parses, so malformed ids never reach it.
            if (this._ThumbsDictionary.TryGetValue(fID, out cachedUrl))
            {
                return cachedUrl;
            }
            try
            {

                var thumb = await GetGraphClient().Drives[driveId].Items[itemId].Thumbnails["0"][thumbsize].Request().GetAsync();
                if (thumb != null)
                {
                    _ThumbsDictionary.TryAdd(fID, thumb.Url);
                    return thumb.Url;
                }
            }
            catch (ServiceException e)
            {
                if (e.IsMatch(GraphErrorCode.ItemNotFound.ToString()))
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        public override async Task<bool> OpenFileWithProvider(string fname, string fid, string outputpath = "")
        {
            string name = fname.Replace("x-livelib://" + Type + "//", string.Empty);
            string itemId = null;
            string driveId = string.Empty;
            if (!string.IsNullOrWhiteSpace(fid))
            {
                string[] idParts = fid.Split(',');
                driveId = idParts[0];
                itemId = idParts[1];
                // This lookup is outside the try below, so a malformed fid or a Graph error
                // propagates instead of returning false.
                var file = await GetGraphClient().Drives[driveId].Items[itemId].Request().GetAsync();
                name = file.Name;
            }

            string filepath = string.Empty;
            if (String.IsNullOrEmpty(outputpath))
            {
                filepath = Path.Combine("x-livelib", Type, itemId ?? string.Empty, Path.GetFileName(name));
            }
            else
            {
                filepath = outputpath + "\\x-livelib\\" + Type + "\\" + itemId + "\\" + Path.GetFileName(name);
            }

            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                // A copy already on disk is reused without checking the remote version. With no
                // fid nothing is downloaded, and the call succeeds only if that path already
                // exists.
                if (!System.IO.File.Exists(filepath) && itemId != null)
                {
                    using (var contentStream = await GetGraphClient().Drives[driveId].Items[itemId].Content.Request().GetAsync())
                    {
                        using (var fileStream = new FileStream(filepath, FileMode.Create))
                        {
                            await contentStream.CopyToAsync(fileStream);
                        }
                    }
                }
                // Any failure creating the folder, downloading or starting the process returns
                // false.
                System.Diagnostics.Process.Start(filepath);
                return true;
            }
            catch 
            {
                return false;
            }  
        }

        /// <summary>
        /// Runs the Graph calls on a worker thread and blocks on the result. It returns the
        /// folder's files and its subfolders across all pages, skipping names that start with a
        /// dot. Each subfolder is also added to the location cache. An exception shows a message
        /// and returns whatever was collected before it.
        /// </summary>
        private FilesAndFolders GetFilesAndFolders(String fullpath)
        {
            if (GetGraphClient() == null)
            {
                return null;
            }

            FilesAndFolders filesAndFolders = new FilesAndFolders();
            filesAndFolders.FolderList = new List<Folder>();
            Task<FilesAndFolders> task = Task.Run(async () =>
            {
                try
                {
                    string expand = "*";
                    DriveItem folderItem = null;
                    if (string.IsNullOrEmpty(fullpath))
                    {
                        folderItem = await GetGraphClient().Me.Drive.Root.Request().Expand(expand).GetAsync();
                    }
                    else
                    {
                        String[] idParts = fullpath.Split(',');
                        String driveid = idParts[0];
                        String itemId = idParts[1];

                        // A missing part only shows a message, and the request below still runs
                        // with it.
                        if (string.IsNullOrEmpty(driveid) || string.IsNullOrEmpty(itemId))
                        {
                            MessageBox.Show("Bad Provider Url: " + fullpath);
                        }
                        folderItem = await GetGraphClient().Drives[driveid].Items[itemId].Request().Expand(expand).GetAsync();
                    }
                    if (folderItem != null && folderItem.Folder != null && folderItem.Children != null && folderItem.Children.CurrentPage != null)
                    {
                        // The Where and Concat chains are lazy. FileList is evaluated later, over
                        // pages already fetched here.
                        var files = folderItem.Children.CurrentPage.Where(d => d.Folder == null).Where(d => !d.Name.StartsWith("."));
                        var subfolders = folderItem.Children.CurrentPage.Where(d => d.Folder != null).Where(d => !d.Name.StartsWith("."));
                        // Shared items are not filtered by a leading dot, unlike files and
                        // folders.
                        var remoteItems = folderItem.Children.CurrentPage.Where(d => d.RemoteItem != null);

                        var nextpage = folderItem.Children.NextPageRequest;

                        while (nextpage != null)
                        {
                            var childrencollection = await nextpage.GetAsync();
                            if (childrencollection != null && childrencollection.CurrentPage != null)
                            {
                                var pageFiles = childrencollection.CurrentPage.Where(d => d.Folder == null).Where(d => !d.Name.StartsWith("."));
                                files = files.Concat(pageFiles);
                                var pageFolders = childrencollection.CurrentPage.Where(d => d.Folder != null).Where(d => !d.Name.StartsWith("."));
                                subfolders = subfolders.Concat(pageFolders);
                                var pageRemoteItems = childrencollection.CurrentPage.Where(d => d.RemoteItem != null);
                                remoteItems = remoteItems.Concat(pageRemoteItems);
                                nextpage = childrencollection.NextPageRequest;
                            }
                            else
                            {
                                nextpage = null;
                            }

                        }
                        filesAndFolders.FileList = files;
                        foreach (DriveItem driveitem in subfolders)
                        {
                            Folder folder = new Folder(string.Empty);
                            folder.name = driveitem.Name;
                            // folder.path is the id used to list it later. folder.fid holds the
                            // clean path built as in GetDriveObjectCleanPath.
                            folder.path = driveitem.ParentReference.DriveId + "," + driveitem.Id;
                            String apiPath = driveitem.ParentReference.Path + "/" + driveitem.Name;
                            folder.fid = apiPath.Substring(apiPath.IndexOf(':') + 1);
                            filesAndFolders.FolderList.Add(folder);

                            ItemLocation location = new ItemLocation();
                            location.CleanPath(folder.fid);
                            location.ParentId(driveitem.ParentReference.DriveId + "," + driveitem.ParentReference.Id);
                            OneDriveProvider.ItemLocations.TryAdd(folder.path, location);

                        }
                        foreach (DriveItem remoteitem in remoteItems)
                        {
                            if (remoteitem.RemoteItem.Folder != null)
                            {
                                Folder folder = new Folder(string.Empty);
                                folder.name = remoteitem.Name + " (shared)";
                                // The path points at the shared target's own drive and id, while
                                // the clean path and parent come from the shortcut in this drive.
                                folder.path = remoteitem.RemoteItem.ParentReference.DriveId + "," + remoteitem.RemoteItem.Id;
                                String apiPath = remoteitem.ParentReference.Path + "/" + remoteitem.Name;
                                folder.fid = apiPath.Substring(apiPath.IndexOf(':') + 1);
                                filesAndFolders.FolderList.Add(folder);

                                ItemLocation location = new ItemLocation();
                                location.CleanPath(folder.fid);
                                location.ParentId(remoteitem.ParentReference.DriveId + "," + remoteitem.ParentReference.Id);
                                OneDriveProvider.ItemLocations.TryAdd(folder.path, location);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the item is missing, is not a folder, or came back without
                        // children.
                        MessageBox.Show("Error getting a path in the file library, Library must be lost. Try re-connecting the library");
                    }
                }
                catch (Exception e)
                {
                    ProcessException(e);
                }

                return filesAndFolders;
            });

            return task.Result;

        }

        /// <summary>
        /// Files-only version of GetFilesAndFolders, with the same paging and dot filtering. It
        /// returns null when the item is not a folder, has no children, or any error occurs, rather
        /// than an empty result.
        /// </summary>
        public IEnumerable<DriveItem> GetFileList(String fullpath)
        {
            if (GetGraphClient() == null)
            {
                return null;
            }
            Task<IEnumerable<DriveItem>> task = Task.Run(async () =>
            {
                string expand = "*";

                try
                {
                    DriveItem folderItem;
                    if (string.IsNullOrEmpty(fullpath))
                    {
                        folderItem = await GetGraphClient().Me.Drive.Root.Request().Expand(expand).GetAsync();
                    }
                    else
                    {
                        String[] idParts = fullpath.Split(',');
                        String driveid = idParts[0];
                        String itemId = idParts[1];

                        if (string.IsNullOrEmpty(driveid) || string.IsNullOrEmpty(itemId))
                        {
                            MessageBox.Show("Bad Provider Url: " + fullpath);
                        }
                        folderItem = await GetGraphClient().Drives[driveid].Items[itemId].Request().Expand(expand).GetAsync();
                    }

                    // A null folderItem throws here and ends in the catch, which shows a message
                    // and returns null.
                    if (folderItem.Folder != null && folderItem.Children != null && folderItem.Children.CurrentPage != null)
                    {
                        IEnumerable<DriveItem> files = folderItem.Children.CurrentPage.Where(d => d.Folder == null).Where(d => !d.Name.StartsWith("."));

                        var nextpage = folderItem.Children.NextPageRequest;

                        while (nextpage != null)
                        {
                            var childrencollection = await nextpage.GetAsync();
                            if (childrencollection != null && childrencollection.CurrentPage != null)
                            {
                                var pageFiles = childrencollection.CurrentPage.Where(d => d.Folder == null).Where(d => !d.Name.StartsWith("."));
                                files = files.Concat(pageFiles);
                                nextpage = childrencollection.NextPageRequest;
                            }
                            else
                            {
                                nextpage = null;
                            }
                        }
                        return files;
                    }
                }
                catch (Exception e)
                {
                    ProcessException(e);
                }
                return null;
            });
            return task.Result;
        }

        /// <summary>
        /// Returns the file items that changed in a folder since its stored delta link, or all
        /// files when no link exists. Folders and other items without a file facet are dropped. On
        /// any error every stored link is cleared and written out, and one more attempt runs from
        /// scratch, so there are at most two requests sequences. If the second attempt also fails,
        /// the result is null.
        /// </summary>
        public IEnumerable<DriveItem> GetDeltaItemsForFolder(String fullpath)
        {
            if (GetGraphClient() == null)
            {
                return null;
            }
            IEnumerable<DriveItem> changedFiles = null;
            bool isRootRequest = false;
            syncTokenReset = false;
            int retries = 0;
            while (retries < 2)
            {
                retries++;
                changedFiles = Task.Run(async () =>
                {
                    IDriveItemDeltaCollectionPage page = null;
                    try
                    {

                        string syncToken = string.Empty;
                        if (string.IsNullOrEmpty(fullpath))
                        {
                            // TryGetValue leaves syncToken null when there is no entry, and the
                            // IsNullOrEmpty check treats that the same as an empty string.
                            this._SyncTokenStore.SyncToken.TryGetValue("root", out syncToken);

                            IDriveItemDeltaRequest deltarequest;
                            if (string.IsNullOrEmpty(syncToken))
                            {
                                deltarequest = GetGraphClient().Me.Drive.Root.Delta().Request();
                            }
                            else
                            {
                                // A stored delta link is a complete request URL, so it is used
                                // directly as the request address.
                                deltarequest = new DriveItemDeltaRequest(syncToken, GetGraphClient().Drive.Client, null);
                            }

                            page = await deltarequest.GetAsync();
                            isRootRequest = true;
                        }
                        else
                        {
                            String[] idParts = fullpath.Split(',');
                            String driveid = idParts[0];
                            String itemId = idParts[1];

                            if (string.IsNullOrEmpty(driveid) || string.IsNullOrEmpty(itemId))
                            {
                                MessageBox.Show("Bad Provider Url: " + fullpath);
                            }
                            this._SyncTokenStore.SyncToken.TryGetValue(fullpath, out syncToken);

                            IDriveItemDeltaRequest deltarequest;
                            if (string.IsNullOrEmpty(syncToken))
                            {
                                deltarequest = GetGraphClient().Drives[driveid].Items[itemId].Delta().Request();
                            }
                            else
                            {
                                deltarequest = new DriveItemDeltaRequest(syncToken, GetGraphClient().Drive.Client, null);
                            }

                            page = await deltarequest.GetAsync();

                        }

                        if (page != null && page.CurrentPage != null)
                        {
                            IEnumerable<DriveItem> driveItems = page.CurrentPage.Where(item => item.File != null);

                            var next = page.NextPageRequest;
                            while (next != null)
                            {
                                var nextPage = await next.GetAsync();
                                // page tracks the last page fetched, because only the final page
                                // carries the delta link. If a later page comes back null, page
                                // becomes null and the stored link is left unchanged.
                                page = nextPage;
                                if (nextPage != null && nextPage.CurrentPage != null)
                                {
                                    var pageFiles = nextPage.CurrentPage.Where(item => item.File != null);
                                    driveItems = driveItems.Concat(pageFiles);
                                    next = nextPage.NextPageRequest;
                                }
                                else
                                {
                                    next = null;
                                }
                            }

                            // Capture and store the new sync token for next time.
                            string nextDeltaToken = string.Empty;

                            object deltaLink;
                            if (page != null && page.AdditionalData.TryGetValue("@odata.deltaLink", out deltaLink))
                            {
                                try
                                {
                                    nextDeltaToken = deltaLink.ToString();
                                }
                                catch
                                {
                                }
                            }

                            // When Graph returns no delta link, the old link stays, so the next
                            // run repeats the same range.
                            if (!string.IsNullOrEmpty(nextDeltaToken))
                            {
                                if (isRootRequest)
                                {
                                    if (!this._SyncTokenStore.SyncToken.ContainsKey("root"))
                                    {
                                        this._SyncTokenStore.SyncToken.Add("root", nextDeltaToken);
                                    }
                                    else
                                    {
                                        this._SyncTokenStore.SyncToken["root"] = nextDeltaToken;
                                    }
                                }
                                else if (fullpath != null)
                                {
                                    if (!this._SyncTokenStore.SyncToken.ContainsKey(fullpath))
                                    {
                                        this._SyncTokenStore.SyncToken.Add(fullpath, nextDeltaToken);
                                    }
                                    else
                                    {
                                        this._SyncTokenStore.SyncToken[fullpath] = nextDeltaToken;
                                    }
                                }
                            }

                            // Keeps one item per id, taking the first one seen. For example, an
                            // item edited twice across pages appears once, in its earliest-page
                            // version.
                            return driveItems.GroupBy(x => x.Id).Select(y => y.First());
                        }
                        else
                        {
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        // Clearing every folder's link, not just this one, forces full listings
                        // everywhere on the next run.
                        this._SyncTokenStore.SyncToken.Clear();
                        WriteSyncTokenFile();
                        syncTokenReset = true;
                        MessageBox.Show("Error:" + e.Message);
                        ProcessException(e);
                        return null;
                    }
                }).Result;
                if (!syncTokenReset)
                {
                    break;
                }
            }
            return changedFiles;
        }

        /// <summary>
        /// Awaited version of the folder listing, used for browsing. It includes dot-prefixed
        /// folders and appends the formatted size to each name, with " (shared)" added for shared
        /// folders. A missing size counts as 0. It returns an empty list for a folder with no
        /// children, null only without a client, and the folders gathered so far when an error
        /// occurs.
        /// </summary>
        public override async Task<List<Folder>> AsyncGetDirectories(string fullpath)
        {
            if (GetGraphClient() == null)
            {
                return null;
            }

            List<Folder> folderList = new List<Folder>();
            try
            {
                string expand = "*";
                DriveItem folderItem;
                if (string.IsNullOrEmpty(fullpath))
                {
                    folderItem = await GetGraphClient().Me.Drive.Root.Request().Expand(expand).GetAsync();
                }
                else
                {
                    String[] idParts = fullpath.Split(',');
                    String driveid = idParts[0];
                    String itemId = idParts[1];

                    if (string.IsNullOrEmpty(driveid) || string.IsNullOrEmpty(itemId))
                    {
                        MessageBox.Show("Bad Provider Url: " + fullpath);
                    }
                    folderItem = await GetGraphClient().Drives[driveid].Items[itemId].Request().Expand(expand).GetAsync();
                }

                if (folderItem != null && folderItem.Folder != null && folderItem.Children != null && folderItem.Children.CurrentPage != null)
                {
                    var subfolders = folderItem.Children.CurrentPage.Where(d => d.Folder != null);
                    var remoteItems = folderItem.Children.CurrentPage.Where(d => d.RemoteItem != null);
                    var nextpage = folderItem.Children.NextPageRequest;
                    while (nextpage != null)
                    {
                        var childrencollection = await nextpage.GetAsync();
                        if (childrencollection != null && childrencollection.CurrentPage != null)
                        {
                            var pageFolders = childrencollection.CurrentPage.Where(d => d.Folder != null);
                            subfolders = subfolders.Concat(pageFolders);
                            var pageRemoteItems = childrencollection.CurrentPage.Where(d => d.RemoteItem != null);
                            remoteItems = remoteItems.Concat(pageRemoteItems);
                            nextpage = childrencollection.NextPageRequest;
                        }
                        else
                        {
                            nextpage = null;
                        }
                    }

                    foreach (DriveItem driveitem in subfolders)
                    {
                        Folder folder = new Folder(string.Empty);
                        long foldersize = 0;
                        if (driveitem.Size.HasValue)
                        {
                            foldersize = driveitem.Size.Value;
                        }
                        folder.name = driveitem.Name + " (" + LibTools.FormatFileSize(foldersize) + ")";
                        folder.path = driveitem.ParentReference.DriveId + "," + driveitem.Id;
                        String apiPath = driveitem.ParentReference.Path + "/" + driveitem.Name;
                        folder.fid = apiPath.Substring(apiPath.IndexOf(':') + 1);
                        folderList.Add(folder);

                        ItemLocation location = new ItemLocation();
                        location.CleanPath(folder.fid);
                        location.ParentId(driveitem.ParentReference.DriveId + "," + driveitem.ParentReference.Id);
                        OneDriveProvider.ItemLocations.TryAdd(folder.path, location);
                    }

                    foreach (DriveItem remoteitem in remoteItems)
                    {
                        if (remoteitem.RemoteItem.Folder != null)
                        {
                            Folder folder = new Folder(string.Empty);
                            long foldersize = 0;
                            if (remoteitem.RemoteItem.Size.HasValue)
                            {
                                foldersize = remoteitem.RemoteItem.Size.Value;
                            }
                            folder.name = remoteitem.Name + " (" + LibTools.FormatFileSize(foldersize) + ") (shared)";
                            // As in GetFilesAndFolders, a shared folder is addressed by its
                            // target's drive and id.
                            folder.path = remoteitem.RemoteItem.ParentReference.DriveId + "," + remoteitem.RemoteItem.Id;
                            String apiPath = remoteitem.ParentReference.Path + "/" + remoteitem.Name;
                            folder.fid = apiPath.Substring(apiPath.IndexOf(':') + 1);
                            folderList.Add(folder);

                            ItemLocation location = new ItemLocation();
                            location.CleanPath(folder.fid);
                            location.ParentId(remoteitem.ParentReference.DriveId + "," + remoteitem.ParentReference.Id);
                            OneDriveProvider.ItemLocations.TryAdd(folder.path, location);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ProcessException(e);
            }
            return folderList;
        }

        /// <summary>
        /// Must run before the first Next call. It reloads the delta links from disk and rebuilds
        /// the folder queue from scanDirectories, where "root" is turned into the empty root id by
        /// Next.
        /// </summary>
        public override void Reset()
        {
            this.LoadSyncTokenFile();
            AuthenticationHelper.LibFolder = this.LibFolder;
            this.scannedfilescount = 0;
            this.scanDirs.Clear();
            foreach (string scanDir in this.scanDirectories)
            {
                scanDirs.Enqueue(scanDir);
            }
        }

        public override void Unload()
        {
            // a folder listed but left unfinished (the run was stopped) keeps no sync token
            if (this.currentDirectory != null) { this._SyncTokenStore.SyncToken.Remove(this.currentDirectory == string.Empty ? "root" : this.currentDirectory); }
            // Persists links for folders finished in this run so the next Reset starts from them.
            this.WriteSyncTokenFile();
        }

        /// <summary>
        /// Returns true while a folder has been fetched and is waiting to be indexed, and false
        /// once the queue is empty or indexing is cancelled or fails. The first half indexes
        /// currentFiles for the folder chosen by the previous call. The second half dequeues the
        /// next folder and fetches its delta.
        /// </summary>
        public override bool Next(Index index, CancellationToken cts)
        {
            last = null;
            // A non-zero value turns on progress messages.
            int loggingType = INDEX_TYPE;
            String userAccount = index._ownerContact;
            String libraryName = index._activeLib.LibName;

            if (currentDirectory != null)
            {
                int retriesLeft = 0;
                // A folder already in the index's FinishedDir set is not indexed again. The stored
                // value is not read.
                bool directoryWasIndexed = index.IndexedDirsCache.FinishedDir.TryGetValue(currentDirectory, out retriesLeft);
                var cleanPath = GetDriveObjectCleanPath(this.currentDirectory).Result;
                // When offline nothing is indexed. The folder is not marked finished, so the check
                // at 813 drops its link and it is listed in full next time.
                if (!IndexTools.GetOnlineStatus()) { if (loggingType != 0) { IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("Library " + libraryName + " offline: " + cleanPath)); } }
                else if (!directoryWasIndexed)
                {
                    if (loggingType != 0) { IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("Library " + libraryName + " indexing: " + (this.currentDirectory == string.Empty ? "root" : cleanPath))); }
                    bool downloadFailed = false;
                    try
                    {
                        // At most two files are processed at once. Cancelling cts makes ForEach
                        // throw, and the catch below returns false before the folder is marked
                        // finished.
                        ParallelOptions parallelOptions = new ParallelOptions { CancellationToken = cts, MaxDegreeOfParallelism = 2 };
                        Parallel.ForEach(currentFiles, parallelOptions, (file, loopState, fileIndex) =>
                        {
                            switch (index.State)
                            {
                                // Break stops new iterations from starting. Iterations already
                                // running still finish.
                                case Index.IndexState.Faulted: case Index.IndexState.ToBeDeleted: case Index.IndexState.Stopping: case Index.IndexState.Stopped: loopState.Break(); return;
                            }
                            if (Utils.isOnline == false)
                            {
                                downloadFailed = true;
                                return;
                            }
                            if (!MatchesSearchPattern(file.Name) || IsExcluded(file.Name)) { return; }
                            // Only a null result leads to download and parsing. Any date means the
                            // file is skipped.
                            var lastIndexDate = CheckCurrency(file, userAccount, libraryName, index);
                            if (!lastIndexDate.HasValue)
                            {
                                // Blocks the loop's worker thread until the download ends.
                                byte[] filebytes = Task.Run(async () => await GetFileBytes(file)).Result;
                                if (filebytes == null) { downloadFailed = true; return; }
                                var document = ProcessFile(filebytes, file, this.currentDirectory, libraryName);
                                // A null document, from null parser text or a parse error, adds
                                // nothing but does not mark the folder unfinished.
                                if (document != null)
                                {
                                    this.Add(index, document, loggingType);
                                    if (OCRforthumbs)
                                    {
                                        Thumbnails.CreateThumbAsJSON(document, 0, userAccount, libraryName, this.LibFolder, index);
                                    }
                                    // The cloud copy is written only when online, and the local
                                    // copy always. Failures of either are only logged and do not
                                    // mark the folder unfinished.
                                    if (this.GetOnlineStatus())
                                    {
                                        if (!WriteJSONFileToCloud(document, userAccount, libraryName, this))
                                        {
                                            index._logger.Log(InternalErrorHandler.ErrorType.Error, " In Next(index, cts), unable to COuchDB: " + document._fname);
                                        }
                                    }
                                    if (!WriteJSONToLocal(document, userAccount, libraryName, this.LibFolder))
                                    {
                                        index._logger.Log(InternalErrorHandler.ErrorType.Error, " In Next(index, cts), unable to Write To Local: " + document._fname);

                                    }
                                }
                            }
                        });
                    }
                    catch
                    {
                        if (loggingType != 0) { IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("Library " + libraryName + " finished scanning")); }
                        return false;
                    }
                    // a file that could not be downloaded leaves the folder unfinished and drops its sync token, so the next run lists it again
                    if (downloadFailed) { this._SyncTokenStore.SyncToken.Remove(this.currentDirectory == string.Empty ? "root" : this.currentDirectory); }
                    else { index.IndexedDirsCache.FinishedDir.TryAdd(this.currentDirectory, 1); } // Hardcoded "no need to track retries remaining for one drive"
                    // Writing after each folder keeps finished folders' links if the run stops
                    // later.
                    WriteSyncTokenFile();

                }
                // a folder this call has not indexed through keeps no sync token, so a later run lists all its files again
                if (directoryWasIndexed || !index.IndexedDirsCache.FinishedDir.ContainsKey(this.currentDirectory)) { this._SyncTokenStore.SyncToken.Remove(this.currentDirectory == string.Empty ? "root" : this.currentDirectory); }
                // With no folder in progress, Unload has no link to drop.
                this.currentDirectory = null;
            }

            while (true)
            {
                if (scanDirs.Count > 0)
                {
                    currentDirectory = scanDirs.Dequeue();
                    // An empty id makes GetDeltaItemsForFolder query the user's root and store its
                    // link under "root".
                    if (currentDirectory == "root") { currentDirectory = string.Empty; }
                    try
                    {
                        // Only the fetch happens now. The files are indexed at the start of the
                        // next call.
                        this.currentFiles = GetDeltaItemsForFolder(this.currentDirectory);
                        break;
                    }
                    catch
                    {
                        if (loggingType != 0) { IndexTools.CallAddMessage(new IndexTools.FileCustomEventArgs("Library " + libraryName + " error getting files in: " + currentDirectory)); }
                        continue;
                    }
                }
                else
                {
                    break;
                }
            }
            if (currentDirectory == null)
            { return (scanDirs.Count > 0); }
            else
            { return true; }
        }

        /// <summary>
        /// Overwrites the token file with the whole store, at "&lt;LibFolder&gt;\SyncTokenCache"
        /// or, with no LibFolder, "OneDriveSyncTokenCache" in the working directory. Directory
        /// creation errors are ignored, and a write error shows a message rather than throwing.
        /// </summary>
        public void WriteSyncTokenFile()
        {
            string SyncTokenPath = "OneDriveSyncTokenCache";

            if (!string.IsNullOrEmpty(this.LibFolder))
            {
                SyncTokenPath = this.LibFolder + "\\SyncTokenCache";
            }


            DirectoryInfo di = new FileInfo(SyncTokenPath).Directory;
            if (di != null)
            {
                string localDirectory = di.FullName;
                try
                {
                    if (!System.IO.Directory.Exists(localDirectory))
                    {
                        System.IO.Directory.CreateDirectory(localDirectory);
                    }
                }
                catch (Exception)
                { }
            }

            try
            {
                using (var file = System.IO.File.Create(SyncTokenPath))
                {
                    ProtoBuf.Serializer.Serialize(file, this._SyncTokenStore);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("SyncToken Cache File had a problem. Error is:" + e.Message);
            }
        }

        /// <summary>
        /// Replaces the in-memory store with the file's contents. A missing file keeps the current
        /// store. A failed read is retried once after 300 ms, and if that also fails the previous
        /// store is kept.
        /// </summary>
        public void LoadSyncTokenFile()
        {

            string SyncTokenPath = "OneDriveSyncTokenCache";

            if (!string.IsNullOrEmpty(this.LibFolder))
            {
                SyncTokenPath = this.LibFolder + "\\SyncTokenCache";
            }

            if (!System.IO.File.Exists(SyncTokenPath))
            {   
                return;
            }

            try
            {
                using (var file = System.IO.File.OpenRead(SyncTokenPath))
                {
                    this._SyncTokenStore = ProtoBuf.Serializer.Deserialize<OneDriveSyncTokenStore>(file);
                }
            }
            catch
            {
                Task.Delay(300).Wait();
                try
                {
                    using (var file = System.IO.File.OpenRead(SyncTokenPath))
                    {
                        this._SyncTokenStore = ProtoBuf.Serializer.Deserialize<OneDriveSyncTokenStore>(file);
                    }
                }
                catch
                {

                }
            }

            // A store read back without a dictionary gets an empty one, so later lookups and adds
            // have a dictionary to work on.
            if (this._SyncTokenStore.SyncToken == null)
            {
                this._SyncTokenStore = new OneDriveSyncTokenStore { SyncToken = new Dictionary<string, string>() };
            }
        }

        /// <summary>
        /// Obtains the Graph client and then the user token. The flag becomes true only when both
        /// succeed, and on any failure the client is cleared and a message is shown.
        /// </summary>
        async Task<bool> InitializeProvider(bool silent)
        {
            try
            {
                SetGraphClient(await AuthenticationHelper.GetAuthenticatedClient());
                await AuthenticationHelper.GetTokenForUserAsync();
                this.ProviderIsInitialized = true;
                
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error in Authentication: " + e.Message);
                SetGraphClient(null);
                this.ProviderIsInitialized = false;
                return false;
            }
        }

        /// <summary>
        /// For Graph service errors it shows the full exception text, which carries the service
        /// error details. For any other error it shows only the message.
        /// </summary>
        static void ProcessException(Exception e)
        {
            String error = null;
            ServiceException serviceException = e as ServiceException;
            if (serviceException == null)
            {
                error = e.Message;
            }
            else
            {
                error = string.Format("{0}Error message: {1}", Environment.NewLine, serviceException.ToString());
            }
            MessageBox.Show(string.Format("We encountered an error processing the request. Details: {0}", error));
        }
       
        bool MatchesSearchPattern(string fileName)
        {
            // IncludeNamePattern and ExcludeNamePattern are regular expressions matched
            // case-insensitively anywhere in the name. Next indexes a file only if it matches the
            // first and not the second.
            return Regex.IsMatch(fileName, IncludeNamePattern, RegexOptions.IgnoreCase);
        }

        bool IsExcluded(string fileName)
        {
            return Regex.IsMatch(fileName, ExcludeNamePattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Turns downloaded bytes into an index document, or null when the parser returns no text
        /// or anything throws. No FileInfo is passed, so the parser works from the bytes and the
        /// item name.
        /// </summary>
        private DocumentItem ProcessFile(byte[] filebytes, DriveItem item, String directory, String libraryName)
        {
            try
            {
                string text = FileParser.Parse((System.IO.FileInfo)null, MaxParseLength, OCRforPics, filebytes, item.Name);
                if (text != null)
                {
                    var fileId = string.Empty;
                    try
                    {
                        // Builds the same "driveId,itemId" form used everywhere else. Without a
                        // parent reference it falls back to the bare item id.
                        fileId = item.ParentReference.DriveId + "," + item.Id;
                    }
                    catch
                    {
                        fileId = item.Id;
                    }

                    string author = string.Empty;
                    string comments = string.Empty;
                    string extension = string.Empty;

                    try
                    {
                        var ext = Path.GetExtension(item.Name);
                        if (ext != null)
                        {
                            extension = ext.TrimStart('.');
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }

                    String apiPath = item.ParentReference.Path + "/" + item.Name;
                    // Decodes percent escapes so the stored path reads naturally, for example
                    // "%20" becomes a space.
                    apiPath = WebUtility.UrlDecode(apiPath);

                    return New("x-livelib://" + this.Type + "//" + apiPath, item.Name, author, (item.LastModifiedDateTime != null) ? ((DateTimeOffset)item.LastModifiedDateTime).UtcDateTime : default(DateTime), item.Size ?? 0, comments, text, directory, extension, libraryName, fileId);
                }
            }
            catch
            {
                return null;
            }

            return null;
        }
        /// <summary>
        /// Result holder for GetFilesAndFolders. FileList is a lazy query over pages already
        /// fetched, and FolderList is filled while listing.
        /// </summary>
        public class FilesAndFolders
        {
            private IEnumerable<DriveItem> _filelist;
            private List<Folder> folderlist;

            public FilesAndFolders()
            {
            }

            public IEnumerable<DriveItem> FileList
            {
                get
                {
                    return this._filelist;
                }
                set
                {
                    this._filelist = value;
                }
            }

            public List<Folder> FolderList
            {
                get
                {
                    return this.folderlist;
                }
                set
                {
                    this.folderlist = value;
                }
            }


        }

        /// <summary>
        /// Value type of the ItemLocations cache, with overloaded methods as getter and setter
        /// pairs. CleanPath holds a path such as "/Docs/a.pdf", and ParentId holds
        /// "driveId,parentItemId".
        /// </summary>
        private sealed class ItemLocation
        {
            private string _cleanPath;
            private string _parentId;

            public string CleanPath()
            {
                return this._cleanPath;
            }
            public void CleanPath(string value)
            {
                this._cleanPath = value;
            }
            public string ParentId()
            {
                return this._parentId;
            }
            public void ParentId(string value)
            {
                this._parentId = value;
            }
        }
    }

}
