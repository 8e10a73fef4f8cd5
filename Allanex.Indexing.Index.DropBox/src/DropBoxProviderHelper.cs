using System.Threading.Tasks;
using Dropbox.Api;
using Dropbox.Api.Files;

namespace Allanex.Indexing.Index.DropBox
{
    /// <summary>
    /// Holds the Dropbox client of the provider: signs in and downloads files.
    /// </summary>
    public class DropBoxProviderHelper
    {
        public DropboxClient client;

        /// <summary>
        /// Signs in once and checks the account answers
        /// </summary>
        public async Task<bool> AsyncInitConnection()
        {
            try
            {
                if (client == null)
                    client = new DropboxClient(await DropboxSignIn.AuthorizeAsync());

                await client.Files.ListFolderAsync(string.Empty);
                return true;
            }
            catch
            {
                client = null;
                return false;
            }
        }

        public async Task<byte[]> AsyncDownloadFileAsBytes(string path)
        {
            using (var response = await client.Files.DownloadAsync(path))
            {
                return await response.GetContentAsByteArrayAsync();
            }
        }

        /// <summary>
        /// Downloads a listed file; folder is put before its path
        /// </summary>
        public Task<byte[]> Download(string folder, FileMetadata file)
        {
            return AsyncDownloadFileAsBytes(folder + file.PathLower);
        }
    }
}
