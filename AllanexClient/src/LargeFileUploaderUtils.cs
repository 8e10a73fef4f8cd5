using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Allanex.Client
{
    /// <summary>
    /// Uploads a file to a blob container in blocks, a few blocks at a time, and commits the block
    /// list at the end. The blob is named after the file. The outcome goes to
    /// SelraNix.UploadSuccessfull, and SelraNix.uploadinprogress is cleared when the upload ends.
    /// </summary>
    public static class LargeFileUploaderUtils
    {
        private const int BlockSize = 4 * 1024 * 1024;

        private static Action<string> Log = Console.WriteLine;

        /// <summary>
        /// Sends the log lines to SelraNix.UploadStatus and flags each new line with
        /// SelraNix.newuploadstatus.
        /// </summary>
        public static void UseStringForLogging()
        {
            Log = line =>
            {
                SelraNix.UploadStatus = line;
                SelraNix.newuploadstatus = true;
            };
        }

        public static async Task UploadAsync(string file, Uri containerUri, StorageCredentials credentials, string status, int parallelUploads)
        {
            SelraNix.UploadSuccessfull = false;
            try
            {
                CloudBlobContainer container = new CloudBlobContainer(containerUri, credentials);
                CloudBlockBlob blockBlob = container.GetBlockBlobReference(Path.GetFileName(file));
                byte[] content = File.ReadAllBytes(file);
                int blockCount = Math.Max(1, (content.Length + BlockSize - 1) / BlockSize);
                List<string> blockIds = Enumerable.Range(0, blockCount).Select(i => Convert.ToBase64String(Encoding.UTF8.GetBytes(i.ToString("d6")))).ToList();
                int uploaded = 0;

                using (SemaphoreSlim slots = new SemaphoreSlim(Math.Max(1, parallelUploads)))
                {
                    await Task.WhenAll(blockIds.Select(async (blockId, i) =>
                    {
                        await slots.WaitAsync();
                        try
                        {
                            int length = Math.Min(BlockSize, content.Length - i * BlockSize);
                            using (MemoryStream block = new MemoryStream(content, i * BlockSize, length))
                            {
                                await blockBlob.PutBlockAsync(blockId, block, null);
                            }
                            Log(status + " " + Interlocked.Increment(ref uploaded) + "/" + blockCount);
                        }
                        finally
                        {
                            slots.Release();
                        }
                    }));
                }
                await blockBlob.PutBlockListAsync(blockIds);
                SelraNix.UploadSuccessfull = true;
            }
            catch (Exception e)
            {
                Log(status + " " + e.Message);
            }
            finally
            {
                SelraNix.uploadinprogress = false;
            }
        }
    }
}
