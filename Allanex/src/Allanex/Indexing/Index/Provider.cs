using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Documents;
using Allanex.Indexing;

namespace Allanex.Indexing.Index
{
    public abstract class Provider
    {
        /// <summary>
        /// New multiplies this by 1000 to get the byte cap on the text kept in the GZip field:
        /// 10240 gives 10,240,000 UTF-8 bytes before compression.
        /// </summary>
        public int MaxParseLength = 10240;
        public string startDirectory = string.Empty;                                // Name of directory to catalog   
        public List<string> scanDirectories = new List<string>();
        /// <summary>
        /// The parameters for indexing: regular expressions the providers match file names against.
        /// </summary>
        public string IncludeNamePattern = @"\.(off|txt|doc|docx|xls|ppt|htm|html|rtf|odt|pdf|tif|bmp|png|jpg|gif|jpeg|ico)$";
        public string ExcludeNamePattern = "Newsletter|site-packages";
        public List<string> SpecialIncludeFolder = new List<string>();
        public List<string> SpecialExcludeFolder = new List<string>();

        /// <summary>
        /// Values match the constants below: 0 silent, 1 fast, 2 save.
        /// </summary>
        public int INDEX_TYPE = 2;
        private const int SILENT_INDEXING = 0;
        private const int FAST_INDEXING = 1;
        private const int SAVE_INDEXING = 2;

        protected DocumentItem last;
        public DocumentItem Last 
        { get { return last;  } }
        
        public bool OCRforPics;
        private bool storeFullText = true;
        public bool StoreFullText 
        { get { return storeFullText; } set { storeFullText=value; } }
        public string LibFolder;
        public string LibName;

        /// <summary>
        /// folder data structure for providers
        /// </summary>
        public class Folder
        {
            public string name;
            public string path;
            public string fid;

            public Folder(string fpath)
            {
                name = "";
                path = fpath;
                fid = "";
            }

            public Folder(string fpath, String fname = "")
            {
                name = fname;
                path = fpath;
                fid = "";
            }

            public Folder(string fpath, String fname = "", String ffid = "")
            {
                name = fname;
                path = fpath;
                fid = ffid;
            }

        }

        /// <summary>
        /// The INDEX_TYPE parameter hides the field of the same name, so callers that leave it out
        /// get SAVE_INDEXING, not the field's current value.
        /// </summary>
        protected virtual void Add(Index index, DocumentItem doc, int INDEX_TYPE = SAVE_INDEXING)
        {
            //check and remove file (if exists) from index -** only where Path is the field name... will be slow for very large indexes **
            int fileRef = index.IndexOf(doc.Path, "Path");
            if (fileRef >= 0)
                index.Delete(fileRef);

            //add new version (maybe)
            index.Add(doc.Document, INDEX_TYPE);
            doc = null; //clear reference
        }


        /// <summary>
        /// Baseclass function, performs nothing on call. Can be overloaded to reset the connection to a sharepoint server
        /// </summary>
        public virtual async Task ResetProviderConnectionsAsync()
        {
            // do nothing
            return;
        }
        /// <summary>
        /// Clears any preset connections after provider is done
        /// </summary>
        public virtual void Unload()
        {
        }

        /// <summary>
        /// Returns the name of the connection
        /// </summary>
        /// <returns></returns>
        public virtual string GetConnectionName()
        {
            return "";
        }

        public virtual string Type
        {
            get { return "document"; }
        }
        /// <summary>
        /// Get the path to a thumbnail for the file specified. The base implementation returns an empty string.
        /// </summary>
        /// <param name="fileID">id of the file</param>
        /// <returns>string with path to local path to thumbnail image file.</returns>
        public virtual async Task<string> GetThumbnailURLAsync(string fileID)
        {
            // default behavior
            return "";
        }

        public abstract bool Next(Index index, CancellationToken cts);
        public abstract void Reset();

        public abstract Task<bool> OpenFileWithProvider(string fname, string fid="", string outputpath="");
        
        public abstract string Status {get;}
        public abstract Task<string> GetParentFolder(string fid);
        public abstract Task<List<Folder>> AsyncGetDirectories(string path);
        public abstract Task<bool> AsyncEnsureConnection(string user, string upw, bool silent=false);

        public virtual async Task<byte[]> GetBytesFromURL(string fileID)
        {
            // default behavior
            return null;
        }

        /// <summary>
        /// Verifies the file at the given path is accessible.
        /// </summary>
        /// <param name="path">path to the file</param>
        /// <returns>true; the base implementation performs no check.</returns>
        public virtual async Task<bool> VerfiyFileExistsAsync(string path)
        {
            //default behavior, do nothing
            return true;
        }

        #region helper functions
        protected virtual DocumentItem New(string path,
                            string file, 
                            string author, 
                            DateTime lastModified,
                            long size,
                            string metaData,
                            string text,
                            string ownerContact, 
                            string type, 
                            string libname,
                            string fileId = null)
        {
            Document document = new Document();
            // If one of these fields throws, the fields after it in this block are left off, but
            // the document still gets Content and GZip below and is returned.
            try
            {
                // Path and the other NOT_ANALYZED fields are kept as single whole terms, so
                // exact-value lookups such as IndexOf on Path match the full string.
                document.Add(new Field("Path", path, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                // A fixed 17-digit, culture-independent stamp down to milliseconds, so comparing
                // the strings orders them the same way as comparing the times.
                document.Add(new Field("Lastmod", lastModified.ToString("yyyyMMddHHmmssfff",CultureInfo.InvariantCulture), Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                document.Add(new Field("Size", size.ToString(), Field.Store.YES, Field.Index.NO));
                document.Add(new Field("FileId", fileId ?? string.Empty, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                document.Add(new Field("Author", author ?? string.Empty, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                document.Add(new Field("Filename", file ?? string.Empty, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                document.Add(new Field("Metadata", metaData ?? string.Empty, Field.Store.YES, Field.Index.ANALYZED));
                document.Add(new Field("Owner", ownerContact ?? string.Empty, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                document.Add(new Field("Type", type ?? string.Empty, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                document.Add(new Field("LibName", libname ?? string.Empty, Field.Store.YES, Field.Index.NO));
            }
            catch (Exception)
            {
                // minor error, can continue without
            }

            // on storing full text - file content in document Index
            if (string.IsNullOrWhiteSpace(text))
                text = file ?? string.Empty;

            // Content is searchable but not stored; the readable copy of the text is kept only in
            // the GZip field.
            document.Add(new Field("Content", text, Field.Store.NO, Field.Index.ANALYZED, Field.TermVector.YES));

            // On Smaller Index File Space / But Faster Indexing
            byte[] gzip = Compress(GetBytes(text, MaxParseLength * 1000, Encoding.UTF8));
            document.Add(new StoredField("GZip", gzip));

            // Returning Document
            return new DocumentItem(document, path, file, author, lastModified, size, metaData, ownerContact, type, libname, fileId);
        }

        /// <summary>
        /// Compress byte[] data with Gzip
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static async Task<byte[]> CompressAsync(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray, because it writes its last block
                // and the gzip footer only when it closes.
                using (GZipStream gzipStream = new GZipStream(ms, CompressionLevel.Optimal))
                {
                    using (MemoryStream input = new MemoryStream(buffer))
                    {
                        await input.CopyToAsync(gzipStream);
                    }
                }
                return ms.ToArray();
            }
        }

        public static byte[] Compress(byte[] raw)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // Disposing the GZipStream here flushes the final block and footer; reading memory
                // inside this block would give an incomplete stream.
                using (GZipStream gzip = new GZipStream(memory, CompressionLevel.Optimal))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Decompress byte[] data with Gzip
        /// </summary>
        /// <param name="gzip"></param>
        /// <returns></returns>
        public static string Decompress(byte[] gzip)
        {
            if (gzip == null)
                return String.Empty;

            using (GZipStream gzipStream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            {
                byte[] buffer = new byte[4096];

                using (MemoryStream ms = new MemoryStream())
                {
                    int lengthRead = 0;
                    do
                    {
                        // Read can return fewer than 4096 bytes before the end, so the loop runs
                        // until it returns 0.
                        lengthRead = gzipStream.Read(buffer, 0, 4096);
                        if (lengthRead > 0)
                            ms.Write(buffer, 0, lengthRead);
                    } while (lengthRead > 0);
                    
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
                
            }
        }

        /// <summary>
        /// Decompress byte[] data with Gzip
        /// </summary>
        /// <param name="gzip"></param>
        /// <returns></returns>
        public static async Task<string> DecompressAsync(byte[] gzip)
        {
            MemoryStream ms = new MemoryStream();
            using (MemoryStream input = new MemoryStream(gzip))
            {
                using (GZipStream gzipStream = new GZipStream(input, CompressionMode.Decompress))
                {
                    await gzipStream.CopyToAsync(ms);
                    gzipStream.Close();
                    input.Close();
                    ms.Position = 0;
                    string text = Encoding.UTF8.GetString(ms.ToArray());
                    ms.Close();
                    return text;
                }
            }
        }

        /// <summary>
        /// maxArraySize limits the byte count, not the character count; null or empty text returns
        /// an empty array.
        /// </summary>
        public static byte[] GetBytes(string text, int maxArraySize, System.Text.Encoding encoding)
        {
            if (string.IsNullOrEmpty(text)) return new byte[0];

            int textLength = Math.Min(text.Length, maxArraySize);
            int byteCount = encoding.GetByteCount(text.Substring(0, textLength));

            // Drops characters from the end until the text fits. With UTF-8, "héllo" and a limit
            // of 5 starts at 6 bytes because é takes 2, drops "o", and returns the 5 bytes of
            // "héll".
            while (textLength >= 0 && byteCount > maxArraySize)
            {
                byteCount -= encoding.GetByteCount(text.Substring(textLength - 1, 1));
                textLength--;
            }

            return encoding.GetBytes(text.Substring(0, textLength));
        }

        /// <summary>
        /// Checks path with index, Path and lastWriteTime of file.  Returns -1 if file in index is older
        /// then lastWriteTime, returns 0 if file doesn't exist in index, and 1 if file in index is newer 
        /// then the given last write time.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="lastWriteTime"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        protected int AlreadyAdded(string path, DateTime lastWriteTime, Allanex.Indexing.Index.Index index, string fieldToMatch="Path")
        {
            int docId = index.IndexOf(path, fieldToMatch);
            if (docId >= 0)
            {
                DocumentItem doc = new DocumentItem(index.Get(docId));
                // The one-second margin treats an indexed copy up to a second older than
                // lastWriteTime as current. An index time of 10:00:00.500 against a file time of
                // 10:00:01.200 still returns 1.
                if (doc.LastModified.AddSeconds(1) > lastWriteTime)
                    return 1;
                else
                    return -1;
            }
            // Also returned when the index has no entry whose fieldToMatch value equals path.
            return 0;
        }
        #endregion
    }
}
