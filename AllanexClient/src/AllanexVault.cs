using System.IO;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Allanex.Client
{
    /// <summary>
    /// Map archives in the blob container of the libraries, reached with the same SAS key.
    /// </summary>
    public static class AllanexVault
    {
        private static CloudBlockBlob GetMapBlob(string cloudName)
        {
            string sasKey = SelraNix.GetSASKey();
            if (sasKey == string.Empty) return null;

            CloudBlobContainer container = new CloudBlobContainer(SelraNix.central_containerUri, new StorageCredentials(sasKey));
            return container.GetBlockBlobReference(cloudName);
        }

        public static async Task UploadMapFileAsync(string cloudName, string path)
        {
            CloudBlockBlob blockBlob = await Task.Run(() => GetMapBlob(cloudName));
            if (blockBlob == null) return;
            await blockBlob.UploadFromFileAsync(path);
        }

        public static Task<bool> FileDeleteAsync(string cloudName)
        {
            return SelraNix.FileDeleteAsync(cloudName);
        }

        /// <summary>
        /// False without a key, when the map does not exist or the download fails.
        /// </summary>
        public static async Task<bool> DownloadMapFileAsync(string cloudName, string path)
        {
            try
            {
                CloudBlockBlob blockBlob = await Task.Run(() => GetMapBlob(cloudName));
                if (blockBlob == null || !await blockBlob.ExistsAsync()) return false;
                await blockBlob.DownloadToFileAsync(path, FileMode.Create);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
