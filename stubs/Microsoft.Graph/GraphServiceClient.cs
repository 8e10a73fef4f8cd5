// Stand-in for the Microsoft.Graph v4 SDK (the OneDrive request builders, DriveItem, delta pages, ServiceException)
// and for the Microsoft account sign-in: the OneDrive account can't be had here, so the client serves a local
// folder as the signed-in user's drive. Listing, delta and download are computed from the folder's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// Stand-in for the Microsoft account sign-in: the access token it hands out names the account folder,
    /// set by <see cref="AccountFolder"/> (default: the environment variable ONEDRIVE_ACCOUNT_FOLDER).
    /// </summary>
    public static class AccountSignIn
    {
        public static string AccountFolder = Environment.GetEnvironmentVariable("ONEDRIVE_ACCOUNT_FOLDER");

        public static Task<string> AcquireTokenAsync()
        {
            if (string.IsNullOrEmpty(AccountFolder) || !System.IO.Directory.Exists(AccountFolder))
                throw new ServiceException(new Error { Code = "unauthenticated", Message = "No OneDrive account folder is set." });
            return Task.FromResult(Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(AccountFolder))));
        }
    }

    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        readonly Func<HttpRequestMessage, Task> authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate)
        {
            authenticate = authenticateRequestAsyncDelegate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return authenticate(request);
        }
    }

    public interface IBaseClient
    {
    }

    public class Option
    {
    }

    public class GraphServiceClient : IBaseClient
    {
        readonly IAuthenticationProvider authenticationProvider;

        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            this.authenticationProvider = authenticationProvider;
        }

        /// <summary>
        /// Authenticates a request the way every call does and opens the drive the token names.
        /// </summary>
        internal async Task<LocalDrive> OpenDriveAsync()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/drive");
            await authenticationProvider.AuthenticateRequestAsync(request);
            if (request.Headers.Authorization == null || string.IsNullOrEmpty(request.Headers.Authorization.Parameter))
                throw new ServiceException(new Error { Code = "unauthenticated", Message = "No access token." });
            return new LocalDrive(Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers.Authorization.Parameter)));
        }

        public UserRequestBuilder Me { get { return new UserRequestBuilder(this); } }
        public DriveRequestBuilder Drive { get { return new DriveRequestBuilder(this, null); } }
        public DrivesCollectionRequestBuilder Drives { get { return new DrivesCollectionRequestBuilder(this); } }
    }

    public class UserRequestBuilder
    {
        readonly GraphServiceClient client;

        internal UserRequestBuilder(GraphServiceClient client)
        {
            this.client = client;
        }

        public DriveRequestBuilder Drive { get { return new DriveRequestBuilder(client, null); } }
    }

    public class DrivesCollectionRequestBuilder
    {
        readonly GraphServiceClient client;

        internal DrivesCollectionRequestBuilder(GraphServiceClient client)
        {
            this.client = client;
        }

        public DriveRequestBuilder this[string id] { get { return new DriveRequestBuilder(client, id); } }
    }

    public class DriveRequestBuilder
    {
        readonly GraphServiceClient client;
        readonly string driveId;

        internal DriveRequestBuilder(GraphServiceClient client, string driveId)
        {
            this.client = client;
            this.driveId = driveId;
        }

        public IBaseClient Client { get { return client; } }
        public DriveItemRequestBuilder Root { get { return new DriveItemRequestBuilder(client, driveId, LocalDrive.RootId); } }
        public DriveItemsCollectionRequestBuilder Items { get { return new DriveItemsCollectionRequestBuilder(client, driveId); } }
    }

    public class DriveItemsCollectionRequestBuilder
    {
        readonly GraphServiceClient client;
        readonly string driveId;

        internal DriveItemsCollectionRequestBuilder(GraphServiceClient client, string driveId)
        {
            this.client = client;
            this.driveId = driveId;
        }

        public DriveItemRequestBuilder this[string id] { get { return new DriveItemRequestBuilder(client, driveId, id); } }
    }

    public class DriveItemRequestBuilder
    {
        readonly GraphServiceClient client;
        readonly string driveId;
        readonly string itemId;

        internal DriveItemRequestBuilder(GraphServiceClient client, string driveId, string itemId)
        {
            this.client = client;
            this.driveId = driveId;
            this.itemId = itemId;
        }

        /// <summary>
        /// The item's file in the local drive; itemNotFound with <paramref name="message"/> when the item is a folder.
        /// </summary>
        internal async Task<string> LocalFileAsync(string message)
        {
            string local = (await client.OpenDriveAsync()).LocalPath(driveId, itemId);
            if (!System.IO.File.Exists(local))
                throw new ServiceException(new Error { Code = "itemNotFound", Message = message });
            return local;
        }

        public DriveItemRequest Request() { return new DriveItemRequest(client, driveId, itemId); }
        public DriveItemContentRequestBuilder Content { get { return new DriveItemContentRequestBuilder(this); } }
        public ThumbnailSetsCollectionRequestBuilder Thumbnails { get { return new ThumbnailSetsCollectionRequestBuilder(this); } }
        public DriveItemDeltaRequestBuilder Delta() { return new DriveItemDeltaRequestBuilder(client, driveId, itemId); }
    }

    public class DriveItemRequest
    {
        readonly GraphServiceClient client;
        readonly string driveId;
        readonly string itemId;
        bool expandChildren;

        internal DriveItemRequest(GraphServiceClient client, string driveId, string itemId)
        {
            this.client = client;
            this.driveId = driveId;
            this.itemId = itemId;
        }

        public DriveItemRequest Expand(string value)
        {
            expandChildren = value == "*" || value.Split(',').Contains("children");
            return this;
        }

        public async Task<DriveItem> GetAsync()
        {
            var drive = await client.OpenDriveAsync();
            string local = drive.LocalPath(driveId, itemId);
            DriveItem item = drive.ToDriveItem(local);
            if (expandChildren && item.Folder != null)
                item.Children = new DriveItemChildrenCollectionPage(System.IO.Directory.EnumerateFileSystemEntries(local).Select(drive.ToDriveItem).ToList());
            return item;
        }
    }

    public class DriveItemContentRequestBuilder
    {
        readonly DriveItemRequestBuilder item;

        internal DriveItemContentRequestBuilder(DriveItemRequestBuilder item)
        {
            this.item = item;
        }

        public DriveItemContentRequest Request() { return new DriveItemContentRequest(item); }
    }

    public class DriveItemContentRequest
    {
        readonly DriveItemRequestBuilder item;

        internal DriveItemContentRequest(DriveItemRequestBuilder item)
        {
            this.item = item;
        }

        public async Task<Stream> GetAsync()
        {
            return new MemoryStream(System.IO.File.ReadAllBytes(await item.LocalFileAsync("The item is not a file.")));
        }
    }

    public class ThumbnailSetsCollectionRequestBuilder
    {
        readonly DriveItemRequestBuilder item;

        internal ThumbnailSetsCollectionRequestBuilder(DriveItemRequestBuilder item)
        {
            this.item = item;
        }

        public ThumbnailSetRequestBuilder this[string id] { get { return new ThumbnailSetRequestBuilder(item); } }
    }

    public class ThumbnailSetRequestBuilder
    {
        readonly DriveItemRequestBuilder item;

        internal ThumbnailSetRequestBuilder(DriveItemRequestBuilder item)
        {
            this.item = item;
        }

        public ThumbnailRequestBuilder this[string size] { get { return new ThumbnailRequestBuilder(item); } }
    }

    public class ThumbnailRequestBuilder
    {
        readonly DriveItemRequestBuilder item;

        internal ThumbnailRequestBuilder(DriveItemRequestBuilder item)
        {
            this.item = item;
        }

        public ThumbnailRequest Request() { return new ThumbnailRequest(item); }
    }

    public class ThumbnailRequest
    {
        readonly DriveItemRequestBuilder item;

        internal ThumbnailRequest(DriveItemRequestBuilder item)
        {
            this.item = item;
        }

        /// <summary>
        /// The local drive has no thumbnail service: the thumbnail of a file is the file itself.
        /// </summary>
        public async Task<Thumbnail> GetAsync()
        {
            return new Thumbnail { Url = new Uri(await item.LocalFileAsync("The item has no thumbnail.")).AbsoluteUri };
        }
    }

    public class DriveItemDeltaRequestBuilder
    {
        readonly GraphServiceClient client;
        readonly string driveId;
        readonly string itemId;

        internal DriveItemDeltaRequestBuilder(GraphServiceClient client, string driveId, string itemId)
        {
            this.client = client;
            this.driveId = driveId;
            this.itemId = itemId;
        }

        public IDriveItemDeltaRequest Request() { return new DriveItemDeltaRequest(client, driveId, itemId, DateTime.MinValue); }
    }

    public interface IDriveItemDeltaRequest
    {
        Task<IDriveItemDeltaCollectionPage> GetAsync();
    }

    /// <summary>
    /// A delta link is "…/drives/{drive}/items/{item}/delta?token={ticks}": the token is the time of the previous
    /// delta, and the next delta gives the items written since then.
    /// </summary>
    public class DriveItemDeltaRequest : IDriveItemDeltaRequest
    {
        readonly GraphServiceClient client;
        readonly string driveId;
        readonly string itemId;
        readonly DateTime since;

        internal DriveItemDeltaRequest(GraphServiceClient client, string driveId, string itemId, DateTime since)
        {
            this.client = client;
            this.driveId = driveId;
            this.itemId = itemId;
            this.since = since;
        }

        public DriveItemDeltaRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options)
        {
            var uri = new Uri(requestUrl);
            string[] segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int drives = Array.IndexOf(segments, "drives");
            int items = Array.IndexOf(segments, "items");
            string token = uri.Query.TrimStart('?').Split('&').Where(p => p.StartsWith("token=")).Select(p => p.Substring(6)).FirstOrDefault();
            if (drives < 0 || items < 0 || token == null)
                throw new ServiceException(new Error { Code = "invalidRequest", Message = "Not a delta link: " + requestUrl });
            this.client = (GraphServiceClient)client;
            driveId = Uri.UnescapeDataString(segments[drives + 1]);
            itemId = Uri.UnescapeDataString(segments[items + 1]);
            since = new DateTime(long.Parse(token), DateTimeKind.Utc);
        }

        public async Task<IDriveItemDeltaCollectionPage> GetAsync()
        {
            DateTime now = DateTime.UtcNow;
            var drive = await client.OpenDriveAsync();
            string local = drive.LocalPath(driveId, itemId);
            var changed = System.IO.Directory.EnumerateFileSystemEntries(local, "*", SearchOption.AllDirectories)
                .Where(e => System.IO.File.GetLastWriteTimeUtc(e) > since)
                .Select(drive.ToDriveItem).ToList();
            var page = new DriveItemDeltaCollectionPage(changed);
            page.AdditionalData["@odata.deltaLink"] = "https://graph.microsoft.com/v1.0/drives/" + Uri.EscapeDataString(drive.DriveId)
                + "/items/" + Uri.EscapeDataString(itemId) + "/delta?token=" + now.Ticks;
            return page;
        }
    }

    public interface IDriveItemDeltaCollectionPage
    {
        IList<DriveItem> CurrentPage { get; }
        IDriveItemDeltaRequest NextPageRequest { get; }
        IDictionary<string, object> AdditionalData { get; }
    }

    class DriveItemDeltaCollectionPage : IDriveItemDeltaCollectionPage
    {
        public DriveItemDeltaCollectionPage(IList<DriveItem> items)
        {
            CurrentPage = items;
            AdditionalData = new Dictionary<string, object>();
        }

        public IList<DriveItem> CurrentPage { get; private set; }
        public IDriveItemDeltaRequest NextPageRequest { get { return null; } }
        public IDictionary<string, object> AdditionalData { get; private set; }
    }

    public interface IDriveItemChildrenCollectionRequest
    {
        Task<IDriveItemChildrenCollectionPage> GetAsync();
    }

    public interface IDriveItemChildrenCollectionPage
    {
        IList<DriveItem> CurrentPage { get; }
        IDriveItemChildrenCollectionRequest NextPageRequest { get; }
    }

    class DriveItemChildrenCollectionPage : IDriveItemChildrenCollectionPage
    {
        public DriveItemChildrenCollectionPage(IList<DriveItem> items)
        {
            CurrentPage = items;
        }

        public IList<DriveItem> CurrentPage { get; private set; }
        public IDriveItemChildrenCollectionRequest NextPageRequest { get { return null; } }
    }

    public class DriveItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public ItemReference ParentReference { get; set; }
        public Folder Folder { get; set; }
        public File File { get; set; }
        public RemoteItem RemoteItem { get; set; }
        public IDriveItemChildrenCollectionPage Children { get; set; }
    }

    public class ItemReference
    {
        public string DriveId { get; set; }
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class Folder
    {
    }

    public class File
    {
    }

    public class RemoteItem
    {
        public string Id { get; set; }
        public long? Size { get; set; }
        public Folder Folder { get; set; }
        public ItemReference ParentReference { get; set; }
    }

    public class Thumbnail
    {
        public string Url { get; set; }
    }

    public enum GraphErrorCode
    {
        ItemNotFound,
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error) : base(error.Code + ": " + error.Message)
        {
            Error = error;
        }

        public Error Error { get; private set; }

        public bool IsMatch(string errorCode)
        {
            return string.Equals(Error.Code, errorCode, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The signed-in user's drive: a local folder. An item's id is its path below the folder, Base64url-encoded;
    /// the folder itself is "root".
    /// </summary>
    class LocalDrive
    {
        public const string RootId = "root";
        readonly string root;

        public LocalDrive(string root)
        {
            this.root = root.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        public string DriveId { get { return "local"; } }

        string Relative(string local)
        {
            return local.Substring(root.Length).Replace('\\', '/').TrimStart('/');
        }

        string Id(string relative)
        {
            if (relative.Length == 0)
                return RootId;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public string LocalPath(string driveId, string itemId)
        {
            if (driveId != null && driveId != DriveId)
                throw new ServiceException(new Error { Code = "itemNotFound", Message = "Unknown drive " + driveId });
            string relative = "";
            if (itemId != RootId)
            {
                try
                {
                    string base64 = itemId.Replace('-', '+').Replace('_', '/');
                    relative = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
                }
                catch (FormatException)
                {
                    relative = null;
                }
            }
            string local = relative == null ? null : System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
            if (local == null || !(System.IO.File.Exists(local) || System.IO.Directory.Exists(local)))
                throw new ServiceException(new Error { Code = "itemNotFound", Message = "Item not found: " + itemId });
            return local;
        }

        public DriveItem ToDriveItem(string local)
        {
            string relative = Relative(local);
            int slash = relative.LastIndexOf('/');
            string parent = slash < 0 ? "" : relative.Substring(0, slash);
            var item = new DriveItem
            {
                Id = Id(relative),
                Name = relative.Length == 0 ? "root" : System.IO.Path.GetFileName(local),
                LastModifiedDateTime = new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(local)),
                ParentReference = relative.Length == 0
                    ? new ItemReference { DriveId = DriveId }
                    : new ItemReference { DriveId = DriveId, Id = Id(parent), Path = "/drive/root:" + (parent.Length == 0 ? "" : "/" + parent) },
            };
            if (System.IO.Directory.Exists(local))
            {
                item.Folder = new Folder();
                item.Size = System.IO.Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            }
            else
            {
                item.File = new File();
                item.Size = new FileInfo(local).Length;
            }
            return item;
        }
    }
}
