using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Allanex.Client.Protocols;
using Allanex.Indexing.Index.Parsers;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Queries.Mlt;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using ProtoBuf;
using LuceneIndex = Allanex.Indexing.Index.Index;

namespace Allanex.Client
{
    /// <summary>
    /// The libraries (their descriptions, saved as &lt;IndexFolder&gt;\&lt;LibName&gt;.xml) and the search
    /// over their indexes.
    /// </summary>
    public static class LibTools
    {
        /// <summary>
        /// Description of a library.
        /// </summary>
        public class LibInfo
        {
            public string LibName { get; set; }
            /// <summary>
            /// Folder that holds the library's index folder (a team library's share).
            /// </summary>
            public string LibFolder;
            public string Description;
            public string _contactemail;
            public string _contactname;
            public string ClientUserEMail;
            [XmlIgnore]
            public string ClientUserPW;
            public string CreatorUser;
            public StringCollection FoldersToIndex = new StringCollection();
            /// <summary>
            /// The regular expression of the file names to index (an include pattern).
            /// </summary>
            public string ExludeFilePattern;
            /// <summary>
            /// Largest file indexed, in MB; 0 takes every size.
            /// </summary>
            public int maxFileSize { get; set; }
            public bool OCRforPics;
            public bool SaveText = true;
            public bool isInternal;
            public bool isTeam;
            public string JobStatus { get; set; }
            /// <summary>
            /// ID of the provider that indexes the library.
            /// </summary>
            public string Provider;
            /// <summary>
            /// Hours after which the library is indexed again.
            /// </summary>
            public int ReIndexInterval;
            public string NumDocs = "0";
            public string LibSize = "0";
            public string LastModified = string.Empty;
            public string SharedWithUser;
            public bool IsProtectedOnServer;
            public string _networksecret;
            public string DownloadFileName;

            public LibInfo()
            {
            }

            public LibInfo(LibInfo info)
            {
                LibName = info.LibName;
                LibFolder = info.LibFolder;
                Description = info.Description;
                _contactemail = info._contactemail;
                _contactname = info._contactname;
                ClientUserEMail = info.ClientUserEMail;
                ClientUserPW = info.ClientUserPW;
                CreatorUser = info.CreatorUser;
                FoldersToIndex = new StringCollection();
                if (info.FoldersToIndex != null)
                    foreach (string folder in info.FoldersToIndex)
                        FoldersToIndex.Add(folder);
                ExludeFilePattern = info.ExludeFilePattern;
                maxFileSize = info.maxFileSize;
                OCRforPics = info.OCRforPics;
                SaveText = info.SaveText;
                isInternal = info.isInternal;
                isTeam = info.isTeam;
                JobStatus = info.JobStatus;
                Provider = info.Provider;
                ReIndexInterval = info.ReIndexInterval;
                NumDocs = info.NumDocs;
                LibSize = info.LibSize;
                LastModified = info.LastModified;
                SharedWithUser = info.SharedWithUser;
                IsProtectedOnServer = info.IsProtectedOnServer;
                _networksecret = info._networksecret;
                DownloadFileName = info.DownloadFileName;
            }

            [XmlIgnore]
            public string ContactEmail
            {
                get { return _contactemail; }
                set { _contactemail = value; }
            }

            [XmlIgnore]
            public string ContactName
            {
                get { return _contactname; }
                set { _contactname = value; }
            }

            /// <summary>
            /// DownloadFileName encrypted with the library name, as it is shared (see DecryptFilename).
            /// </summary>
            [XmlIgnore]
            public string _dlfilename
            {
                get { return Utils.EncryptStringElsaNex(DownloadFileName, LibName); }
            }
        }

        /// <summary>
        /// A search hit.
        /// </summary>
        [ProtoContract]
        public class ResultItem : ICloneable
        {
            [ProtoMember(1)] public string path { get; set; }
            [ProtoMember(2)] public string File { get; set; }
            [ProtoMember(3)] public string Author { get; set; }
            [ProtoMember(4)] public DateTime LastModified { get; set; }
            [ProtoMember(5)] public long Size { get; set; }
            [ProtoMember(6)] public double Score { get; set; }
            [ProtoMember(7)] public string MetaData { get; set; }
            [ProtoMember(8)] public string Type { get; set; }
            [ProtoMember(9)] public string OwnerEMail { get; set; }
            [ProtoMember(10)] public string LibraryName { get; set; }
            [ProtoMember(11)] public string LibraryType { get; set; }
            [ProtoMember(12)] public string FileId { get; set; }
            /// <summary>
            /// The document's text, gzip-compressed (Provider.Decompress reads it).
            /// </summary>
            [ProtoMember(13)] public byte[] enc { get; set; }
            /// <summary>
            /// Document id in the searched indexes; -1 where the item comes from elsewhere.
            /// </summary>
            [ProtoMember(14)] public int LuceneDocID { get; set; } = -1;
            [ProtoMember(15)] public string snippet { get; set; }
            [ProtoMember(16)] public string cluster { get; set; }
            [ProtoMember(17)] public string addedBy { get; set; }
            [ProtoMember(18)] public string pediapreview { get; set; }

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        public static List<LibInfo> AvailableLibs = new List<LibInfo>();
        /// <summary>
        /// The libraries of AvailableLibs that were not built here (downloaded or shared ones).
        /// </summary>
        public static List<LibInfo> AvailableLibsExtern = new List<LibInfo>();
        public static List<LibInfo> AvailableLibsTeam = new List<LibInfo>();
        public static List<LibInfo> AvailableLibsTeamNotAvailable = new List<LibInfo>();
        /// <summary>
        /// Set when libraries changed: the next search reloads the list and reopens the indexes.
        /// </summary>
        public static bool AvailableLibsUpdate;
        /// <summary>
        /// Set when an index changed: the next search reopens the indexes.
        /// </summary>
        public static bool force_reopen_indexreader;
        public static bool allowLeadingWildcardSearch;
        public static Stack<string> QuerryStack = new Stack<string>();

        /// <summary>
        /// Hits of the last search, best first.
        /// </summary>
        public static List<ScoreDoc> _hits = new List<ScoreDoc>();
        /// <summary>
        /// How many of _hits have been turned into results, doubles included.
        /// </summary>
        public static int LoadedDocsIncludingDoubles;

        private const int DefaultHitLimit = 1000;
        private static readonly LuceneVersion Version = LuceneIndex.Version;
        private static readonly object searchLock = new object();
        private static string libsFolder;
        private static List<string> mainFolders = new List<string>();
        private static List<DirectoryReader> mainSubReaders = new List<DirectoryReader>();
        private static MultiReader mainReader;
        private static IndexSearcher mainSearcher;
        private static Query lastQuery;
        private static int centralHitsCount;
        private static readonly HashSet<string> loadedPaths = new HashSet<string>();

        /// <summary>
        /// Size in bytes as text: 1536 gives "1.5 KB".
        /// </summary>
        public static string FormatFileSize(long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public static string DecryptFilename(string enc, string libName)
        {
            return Utils.DecryptStringElsaNex(enc, libName);
        }

        /// <summary>
        /// Writes the description to folder\LibName.xml.
        /// </summary>
        public static void SaveLibInfo(LibInfo info, string folder)
        {
            WriteLibInfo(info, Path.Combine(folder, info.LibName + ".xml"));
            // a listed library is listed as last saved, so a run (FindLibInfo) and its end take the edit
            lock (searchLock)
                if (AvailableLibs.Concat(AvailableLibsTeam).Any(l => l.LibName == info.LibName && l != info))
                    AddXMLLibInfos(info, folder);
        }

        internal static void WriteLibInfo(LibInfo info, string file)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
            XmlSerializer serializer = new XmlSerializer(typeof(LibInfo));
            using (StreamWriter writer = new StreamWriter(file))
                serializer.Serialize(writer, info);
        }

        private static LibInfo ReadLibInfo(string file)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LibInfo));
            using (StreamReader reader = new StreamReader(file))
                return (LibInfo)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Registers the library in the lists (replacing one of the same name).
        /// </summary>
        public static void AddXMLLibInfos(LibInfo info, string folder)
        {
            libsFolder = folder;
            lock (searchLock)
            {
                foreach (List<LibInfo> list in new[] { AvailableLibs, AvailableLibsExtern, AvailableLibsTeam, AvailableLibsTeamNotAvailable })
                    list.RemoveAll(l => l.LibName == info.LibName);
                AddToLists(info);
            }
        }

        private static void AddToLists(LibInfo info)
        {
            if (info.isTeam)
            {
                if (System.IO.Directory.Exists(Path.Combine(info.LibFolder ?? string.Empty, info.LibName)))
                    AvailableLibsTeam.Add(info);
                else
                    AvailableLibsTeamNotAvailable.Add(info);
                return;
            }
            AvailableLibs.Add(info);
            if (!info.isInternal)
                AvailableLibsExtern.Add(info);
        }

        /// <summary>
        /// Reads every library description of <paramref name="indexFolder"/> into the lists.
        /// </summary>
        public static void LoadAvailableTeamLibraries(string indexFolder, string account)
        {
            libsFolder = indexFolder;
            lock (searchLock)
            {
                foreach (List<LibInfo> list in new[] { AvailableLibs, AvailableLibsExtern, AvailableLibsTeam, AvailableLibsTeamNotAvailable })
                    list.Clear();
                if (!System.IO.Directory.Exists(indexFolder))
                    return;
                foreach (string file in System.IO.Directory.GetFiles(indexFolder, "*.xml"))
                {
                    try
                    {
                        AddToLists(ReadLibInfo(file));
                    }
                    catch (Exception)
                    {
                        // not a library description
                    }
                }
            }
        }

        internal static LibInfo FindLibInfo(string libName, string indexFolder)
        {
            lock (searchLock)
            {
                LibInfo info = AvailableLibs.Concat(AvailableLibsTeam).FirstOrDefault(l => l.LibName == libName);
                if (info != null)
                    return info;
            }
            string file = Path.Combine(indexFolder, libName + ".xml");
            return File.Exists(file) ? ReadLibInfo(file) : null;
        }

        /// <summary>
        /// Empties the index at folder\libName and drops the folders a stopped run had finished.
        /// </summary>
        public static void ClearIndex(string folder, string libName)
        {
            CloseMainIndexReaderSearcher();
            using (FSDirectory directory = FSDirectory.Open(new DirectoryInfo(Path.Combine(folder, libName))))
            {
                IndexWriterConfig config = new IndexWriterConfig(Version, new StandardAnalyzer(Version));
                config.OpenMode = OpenMode.CREATE;
                using (IndexWriter writer = new IndexWriter(directory, config))
                    writer.Commit();
            }
            File.Delete(Path.Combine(folder, libName + ".ngx"));
            force_reopen_indexreader = true;
        }

        /// <summary>
        /// Starts indexing the libraries built here that need it: with mode 0 (background) those whose
        /// last run is older than their ReIndexInterval or did not end, otherwise all of them.
        /// </summary>
        public static void RestartIndexingServices(int mode, string indexFolder, bool debug)
        {
            LoadAvailableTeamLibraries(indexFolder, null);
            List<LibInfo> libs;
            lock (searchLock)
                libs = AvailableLibs.Concat(AvailableLibsTeam).Where(l => l.isInternal && l.FoldersToIndex != null && l.FoldersToIndex.Count > 0).ToList();
            foreach (LibInfo lib in libs)
            {
                if (mode == 0 && !NeedsIndexing(lib, indexFolder))
                    continue;
                if (debug)
                    Trace.WriteLine("RestartIndexingServices: " + lib.LibName);
                IndexTools.BeginIndexing(lib.LibName, indexFolder, mode, lib.isTeam ? lib.LibFolder : indexFolder, lib.isTeam);
            }
        }

        private static bool NeedsIndexing(LibInfo lib, string indexFolder)
        {
            DateTime last;
            if (!string.IsNullOrEmpty(lib.JobStatus) || File.Exists(Path.Combine(indexFolder, lib.LibName + ".ngx")))
                return true;
            if (!DateTime.TryParseExact(lib.LastModified, "MM/dd/yyyy HH:mm", new CultureInfo("en-US"), DateTimeStyles.None, out last))
                return true;
            return last.AddHours(lib.ReIndexInterval) <= DateTime.Now;
        }

        /// <summary>
        /// Closes the indexes the searches read, so their folders can be changed.
        /// </summary>
        public static void CloseMainIndexReaderSearcher()
        {
            lock (searchLock)
            {
                foreach (DirectoryReader reader in mainSubReaders)
                    reader.Dispose();
                mainSubReaders.Clear();
                mainFolders.Clear();
                mainReader = null;
                mainSearcher = null;
                _hits.Clear();
                LoadedDocsIncludingDoubles = 0;
                centralHitsCount = 0;
            }
        }

        /// <summary>
        /// Number of hits of the last search (more than _hits holds when it was capped).
        /// </summary>
        public static int CentralresulthitsCount()
        {
            return centralHitsCount;
        }

        internal static int MainReaderMaxDoc()
        {
            lock (searchLock)
                return mainReader != null ? mainReader.MaxDoc : 0;
        }

        internal static byte[] GetStoredText(int luceneDocId)
        {
            lock (searchLock)
            {
                if (mainReader == null || luceneDocId < 0 || luceneDocId >= mainReader.MaxDoc)
                    return null;
                return StoredText(mainReader.Document(luceneDocId));
            }
        }

        private static byte[] StoredText(Document doc)
        {
            BytesRef gzip = doc.GetBinaryValue("GZip");
            if (gzip == null)
                return null;
            byte[] bytes = new byte[gzip.Length];
            Array.Copy(gzip.Bytes, gzip.Offset, bytes, 0, gzip.Length);
            return bytes;
        }

        /// <summary>
        /// Searches the indexes in <paramref name="folders"/>. With <paramref name="likeText"/> it finds
        /// documents like that text; otherwise <paramref name="query"/> is the path of a document (of the
        /// indexes or on disk) to find documents like, or a query in Lucene syntax over the text. An
        /// empty query finds nothing. Up to <paramref name="limit"/> hits are kept in _hits (a default
        /// where 0 or less), of which the first <paramref name="maxResults"/> are returned, each file
        /// once; FillUpResultsLists returns the rest. <paramref name="elapsed"/> gets the milliseconds
        /// taken. <paramref name="includeDisabled"/> and <paramref name="requireEnabled"/> are kept for
        /// the callers' form and not used.
        /// </summary>
        public static List<ResultItem> SearchMLT2(string query, List<string> folders, int maxResults, ref long elapsed, string likeText, bool includeDisabled, bool requireEnabled, int limit)
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<ResultItem> results = new List<ResultItem>();
            lock (searchLock)
            {
                if (AvailableLibsUpdate && libsFolder != null)
                    LoadAvailableTeamLibraries(libsFolder, null);
                OpenMainIndexReaderSearcher(folders ?? new List<string>());
                _hits.Clear();
                LoadedDocsIncludingDoubles = 0;
                centralHitsCount = 0;
                loadedPaths.Clear();
                lastQuery = mainSearcher != null ? BuildQuery(query, likeText) : null;
                if (lastQuery != null)
                {
                    TopDocs top = mainSearcher.Search(lastQuery, limit > 0 ? limit : DefaultHitLimit);
                    centralHitsCount = top.TotalHits;
                    _hits.AddRange(top.ScoreDocs);
                    results = LoadResults(maxResults);
                }
            }
            elapsed = watch.ElapsedMilliseconds;
            return results;
        }

        /// <summary>
        /// The hits of the last search not yet returned (all of them, also beyond its cap).
        /// </summary>
        public static List<ResultItem> FillUpResultsLists(ref long elapsed)
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<ResultItem> results = new List<ResultItem>();
            lock (searchLock)
            {
                if (mainSearcher != null && lastQuery != null)
                {
                    if (_hits.Count < centralHitsCount)
                    {
                        TopDocs top = mainSearcher.Search(lastQuery, centralHitsCount);
                        _hits.Clear();
                        _hits.AddRange(top.ScoreDocs);
                    }
                    results = LoadResults(int.MaxValue);
                }
            }
            elapsed = watch.ElapsedMilliseconds;
            return results;
        }

        private static void OpenMainIndexReaderSearcher(List<string> folders)
        {
            if (mainSearcher != null && !force_reopen_indexreader && !AvailableLibsUpdate && folders.SequenceEqual(mainFolders))
                return;
            CloseMainIndexReaderSearcher();
            force_reopen_indexreader = false;
            AvailableLibsUpdate = false;
            foreach (string folder in folders)
            {
                FSDirectory directory = FSDirectory.Open(new DirectoryInfo(folder));
                if (!DirectoryReader.IndexExists(directory))
                    continue;
                mainSubReaders.Add(DirectoryReader.Open(directory));
            }
            mainFolders = new List<string>(folders);
            if (mainSubReaders.Count == 0)
                return;
            mainReader = new MultiReader(mainSubReaders.ToArray<IndexReader>(), false);
            mainSearcher = new IndexSearcher(mainReader);
        }

        private static Query BuildQuery(string query, string likeText)
        {
            Analyzer analyzer = new StandardAnalyzer(Version);
            MoreLikeThis mlt = new MoreLikeThis(mainReader);
            mlt.Analyzer = analyzer;
            mlt.FieldNames = new[] { "Content" };
            mlt.MinTermFreq = 1;
            mlt.MinDocFreq = 1;

            if (!string.IsNullOrWhiteSpace(likeText))
                return mlt.Like(new StringReader(likeText), "Content");
            if (string.IsNullOrWhiteSpace(query))
                return null;

            TopDocs byPath = mainSearcher.Search(new TermQuery(new Term("Path", query)), 1);
            if (byPath.ScoreDocs.Length > 0)
                return mlt.Like(byPath.ScoreDocs[0].Doc);
            if (File.Exists(query))
            {
                string text = FileParser.Parse(new FileInfo(query), 0, false);
                return string.IsNullOrWhiteSpace(text) ? null : mlt.Like(new StringReader(text), "Content");
            }

            MultiFieldQueryParser parser = new MultiFieldQueryParser(Version, new[] { "Content", "Metadata" }, analyzer);
            parser.AllowLeadingWildcard = allowLeadingWildcardSearch;
            try
            {
                return parser.Parse(query);
            }
            catch (ParseException)
            {
                try
                {
                    return parser.Parse(QueryParserBase.Escape(query));
                }
                catch (ParseException)
                {
                    // an operator alone stays one when escaped: no hits
                    return null;
                }
            }
        }

        /// <summary>
        /// Turns the next hits into results, skipping files already returned, until
        /// <paramref name="count"/> results or the end of _hits.
        /// </summary>
        private static List<ResultItem> LoadResults(int count)
        {
            List<ResultItem> results = new List<ResultItem>();
            HashSet<string> terms = QueryTerms();
            while (LoadedDocsIncludingDoubles < _hits.Count && results.Count < count)
            {
                ScoreDoc hit = _hits[LoadedDocsIncludingDoubles++];
                Document doc = mainReader.Document(hit.Doc);
                if (!loadedPaths.Add(doc.Get("Path") ?? string.Empty))
                    continue;
                results.Add(ToResultItem(doc, hit, terms));
            }
            return results;
        }

        private static HashSet<string> QueryTerms()
        {
            HashSet<Term> terms = new HashSet<Term>();
            try
            {
                mainSearcher.Rewrite(lastQuery).ExtractTerms(terms);
            }
            catch (Exception)
            {
                // queries without terms give plain snippets
            }
            return new HashSet<string>(terms.Select(t => t.Text()));
        }

        private static ResultItem ToResultItem(Document doc, ScoreDoc hit, HashSet<string> terms)
        {
            Indexing.Index.DocumentItem document = new Indexing.Index.DocumentItem(doc);
            ResultItem item = new ResultItem();
            item.path = document.Path;
            item.File = document._fname;
            item.Author = document.Author;
            item.LastModified = document.LastModified;
            item.Size = document.Size;
            item.Score = hit.Score;
            item.MetaData = document.MetaData;
            item.Type = document.Type;
            item.OwnerEMail = document.OwnerContact;
            item.LibraryName = document.LibName;
            item.LibraryType = AvailableLibsTeam.Any(l => l.LibName == item.LibraryName) ? "Team" : "Local";
            item.FileId = document.FileId;
            item.enc = StoredText(doc);
            item.LuceneDocID = hit.Doc;
            item.snippet = Snippet(item.enc != null ? Indexing.Index.Provider.Decompress(item.enc) : string.Empty, terms);
            return item;
        }

        /// <summary>
        /// About 300 characters of the text around the first query term found in it.
        /// </summary>
        private static string Snippet(string text, HashSet<string> terms)
        {
            int at = -1;
            foreach (string term in terms)
            {
                int found = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                if (found >= 0 && (at < 0 || found < at))
                    at = found;
            }
            int start = Math.Max(0, at - 100);
            return text.Substring(start, Math.Min(300, text.Length - start)).Trim();
        }
    }
}
