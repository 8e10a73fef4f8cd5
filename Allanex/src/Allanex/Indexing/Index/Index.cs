using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Allanex.Client;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using ProtoBuf;

namespace Allanex.Indexing.Index
{
    /// <summary>
    /// The Lucene index of one library while it is being written: a provider adds, finds and deletes
    /// documents through it, and it carries the library, the owner and the run's counters and state.
    /// </summary>
    public class Index : IDisposable
    {
        public enum IndexState
        {
            Running,
            Faulted,
            ToBeDeleted,
            Stopping,
            Stopped
        }

        /// <summary>
        /// Folders a run has finished; a cancelled run saves it as &lt;LibName&gt;.ngx, and the next run
        /// skips them.
        /// </summary>
        [ProtoContract]
        public class DirsCache
        {
            [ProtoMember(1)]
            public ConcurrentDictionary<string, int> FinishedDir = new ConcurrentDictionary<string, int>();
        }

        public static readonly LuceneVersion Version = LuceneVersion.LUCENE_48;

        public LibTools.LibInfo _activeLib;
        public string _ownerContact;
        /// <summary>
        /// Documents added in this run; a field, so it can be read and reset with Interlocked.
        /// </summary>
        public long documentsAdded;
        public DirsCache IndexedDirsCache = new DirsCache();
        public InternalErrorHandler _logger;
        public IndexState State = IndexState.Running;
        public readonly string IndexDirectory;

        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

        private readonly FSDirectory directory;
        private readonly IndexWriter writer;
        private DirectoryReader reader;
        private IndexSearcher searcher;
        private readonly object sync = new object();

        public Index(LibTools.LibInfo lib, string indexDirectory, string ownerContact)
        {
            _activeLib = lib;
            _ownerContact = ownerContact;
            IndexDirectory = indexDirectory;
            System.IO.Directory.CreateDirectory(indexDirectory);
            _logger = new InternalErrorHandler(Path.Combine(indexDirectory, "index.log"));
            directory = FSDirectory.Open(new DirectoryInfo(indexDirectory));
            IndexWriterConfig config = new IndexWriterConfig(Version, new StandardAnalyzer(Version));
            config.OpenMode = OpenMode.CREATE_OR_APPEND;
            writer = new IndexWriter(directory, config);
            reader = DirectoryReader.Open(writer, true);
            searcher = new IndexSearcher(reader);
        }

        public bool WasCancellationRequested
        {
            get { return Cancellation.IsCancellationRequested; }
        }

        /// <summary>
        /// Id of the document whose (not analysed) <paramref name="field"/> holds exactly
        /// <paramref name="value"/>, or -1. Sees every document added so far.
        /// </summary>
        public int IndexOf(string value, string field)
        {
            lock (sync)
            {
                DirectoryReader changed = DirectoryReader.OpenIfChanged(reader, writer, true);
                if (changed != null)
                {
                    reader.Dispose();
                    reader = changed;
                    searcher = new IndexSearcher(reader);
                }
                TopDocs hits = searcher.Search(new TermQuery(new Term(field, value)), 1);
                return hits.ScoreDocs.Length > 0 ? hits.ScoreDocs[0].Doc : -1;
            }
        }

        public Document Get(int docId)
        {
            lock (sync)
                return reader.Document(docId);
        }

        public void Delete(int docId)
        {
            lock (sync)
            {
                if (!writer.TryDeleteDocument(reader, docId))
                    writer.DeleteDocuments(new Term("Path", reader.Document(docId).Get("Path")));
            }
        }

        /// <summary>
        /// Adds the document. <paramref name="indexType"/> is the run's indexing type (silent, fast, save).
        /// </summary>
        public void Add(Document doc, int indexType)
        {
            writer.AddDocument(doc);
            Interlocked.Increment(ref documentsAdded);
        }

        public void Dispose()
        {
            lock (sync)
            {
                writer.Commit();
                reader.Dispose();
                writer.Dispose();
                directory.Dispose();
            }
        }
    }
}
