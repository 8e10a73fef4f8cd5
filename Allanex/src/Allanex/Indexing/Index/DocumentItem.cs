using System;
using System.Globalization;
using Lucene.Net.Documents;

namespace Allanex.Indexing.Index
{
    /// <summary>
    /// A Lucene document of the index together with the values it was built from.
    /// </summary>
    public class DocumentItem
    {
        public Document Document;
        public string Path;
        public string _fname;
        public string Author;
        public DateTime LastModified;
        public long Size;
        public string MetaData;
        public string OwnerContact;
        public string Type;
        public string LibName;
        public string FileId;

        /// <summary>
        /// Reads the values back from a stored document; Lastmod is the yyyyMMddHHmmssfff stamp New writes.
        /// </summary>
        public DocumentItem(Document document)
        {
            Document = document;
            Path = document.Get("Path");
            _fname = document.Get("Filename");
            Author = document.Get("Author");
            DateTime.TryParseExact(document.Get("Lastmod"), "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture, DateTimeStyles.None, out LastModified);
            long.TryParse(document.Get("Size"), out Size);
            MetaData = document.Get("Metadata");
            OwnerContact = document.Get("Owner");
            Type = document.Get("Type");
            LibName = document.Get("LibName");
            FileId = document.Get("FileId");
        }

        public DocumentItem(Document document, string path, string file, string author, DateTime lastModified, long size, string metaData, string ownerContact, string type, string libname, string fileId)
        {
            Document = document;
            Path = path;
            _fname = file;
            Author = author;
            LastModified = lastModified;
            Size = size;
            MetaData = metaData;
            OwnerContact = ownerContact;
            Type = type;
            LibName = libname;
            FileId = fileId;
        }
    }
}
