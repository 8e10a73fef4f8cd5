using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Allanex.Client;
using Allanex.Client.Properties;
using Nito.AsyncEx;
using ResultItem = Allanex.Client.LibTools.ResultItem;

namespace Shell
{
    /// <summary>
    /// The main window's state: the folders, the search and result state, the pedia network queue
    /// and the view model the other parts of the class work on.
    /// </summary>
    public sealed partial class MainWindow2
    {
        public static MainWindow2 Instance;

        /// <summary>
        /// The program's own files: libraries' side files, queues, logs and the maps folder.
        /// </summary>
        public static string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allanex");

        public static string MapsFolder = Path.Combine(DataFolder, "Maps");

        public static string contactListPath = Path.Combine(DataFolder, "contacts.txt");

        public static string ownerName;

        public static string LastQuery = string.Empty;

        public static string HtmlContent = string.Empty;

        public static string statusPrefix = string.Empty;

        /// <summary>
        /// The last share status of the library the share dialog shows.
        /// </summary>
        public static string LastShareDate = string.Empty;

        public static bool IsClosingRequested;

        public static bool IsShown
        {
            get { return Instance != null && Instance.IsVisible; }
        }

        public static IndexingWindow IndexingWindow;

        public static List<ResultItem> resultItems = new List<ResultItem>();

        public static ResultItem CurrentResultItem;

        public static ResultItem SelectedResult;

        /// <summary>
        /// Document count per cluster of the shown map.
        /// </summary>
        public static Dictionary<string, int> LibraryCounts = new Dictionary<string, int>();

        public static int foundArticleHits;

        /// <summary>
        /// The view of the results list, which the type filters and groupings change.
        /// </summary>
        public static ListCollectionView LibraryView;

        public static GroupDescription groupByLibrary = new PropertyGroupDescription("cluster");

        public static System.Diagnostics.Stopwatch indexingIndicator = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Pedia changes waiting for the backend; saved at exit and sent when online.
        /// </summary>
        public static ConcurrentQueue<AllanexPediaNetworkQueueItem> AllanexPediaNetworkState = new ConcurrentQueue<AllanexPediaNetworkQueueItem>();

        public static Regex SupportedExtensions = new Regex(@"^\.(pdf|docx?|xlsx?|pptx?|rtf|txt|html?|xml)$");

        public MainViewModel ViewModel { get; private set; }

        public bool IsDetailsShown;

        public bool IsSearching;

        public bool IsDownloadingSharedLibrary;

        public bool StopWordsSaved;

        public bool skipSelectionSync;

        public bool closeAfterShutdown;

        public bool askFirstOnClose = true;

        public bool askSecondOnClose = true;

        public bool closePromptConfirmed;

        public int PromptState;

        public int PromptClickCount;

        public int sharedPediaCount;

        public List<ResultItem> SearchResults = new List<ResultItem>();

        public List<string> StopWordList = new List<string>();

        public List<string> StopLabelList = new List<string>();

        public List<string> UserStopWords = new List<string>();

        public List<string> UserStopLabels = new List<string>();

        public List<FileInfo> RecentFiles = new List<FileInfo>();

        public List<AllanexPedia> withdrawnPedias = new List<AllanexPedia>();

        public List<AllanexPediaListR> sharedPediaLists = new List<AllanexPediaListR>();

        public readonly AsyncLock sharedListLock = new AsyncLock();

        public string pediaFolderPath = Path.Combine(DataFolder, "AllanexPedia");

        /// <summary>
        /// The page the index map is shown in: ApplyIndexMapAsync puts the libraries' counts in
        /// place of its marker.
        /// </summary>
        public string HtmlTemplate = "<html><body>" + StringDecoder.GetString(-694666153) + "</body></html>";

        public ConcurrentDictionary<string, BitmapImage> cachedURLthumbnails = new ConcurrentDictionary<string, BitmapImage>();

        public CancellationTokenSource previewCancellation = new CancellationTokenSource();

        public CancellationTokenSource documentCancellation = new CancellationTokenSource();

        public CancellationTokenSource rebuildCancellation = new CancellationTokenSource();

        public Regex TypePattern1 = new Regex("pdf", RegexOptions.IgnoreCase);

        public Regex TypePattern2 = new Regex("docx?|rtf|odt", RegexOptions.IgnoreCase);

        public Regex TypePattern3 = new Regex("xlsx?|csv|ods", RegexOptions.IgnoreCase);

        public Regex TypePattern4 = new Regex("pptx?|odp", RegexOptions.IgnoreCase);

        public Regex TypePattern5 = new Regex("txt|html?|xml", RegexOptions.IgnoreCase);

        public Regex TypePattern6 = new Regex("jpe?g|png|gif|bmp|tiff?", RegexOptions.IgnoreCase);

        public Regex TypePattern7 = new Regex(".*");

        public Regex ActiveTypePattern;

        public GroupDescription groupByPath = new PropertyGroupDescription("path");

        public GroupDescription groupByLibraryName = new PropertyGroupDescription("LibraryName");

        public GroupDescription groupByOwner = new PropertyGroupDescription("OwnerEMail");

        public MainWindow2()
        {
            Instance = this;
            Directory.CreateDirectory(MapsFolder);
            Directory.CreateDirectory(pediaFolderPath);
            ownerName = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            ViewModel = new MainViewModel(this);
            InitializeComponent();
            DataContext = ViewModel;
            // The library list is on the start page: it comes back when the code asks for the list.
            ViewModel.PropertyChanged += (sender, e) => { if (e.PropertyName == "IsLibraryFlyoutOpen" && ViewModel.IsLibraryFlyoutOpen) ShowSidePanel(); };
            LibraryView = (ListCollectionView)CollectionViewSource.GetDefaultView(ViewModel.Resultitemscol);
            IndexingWindow = new IndexingWindow(ViewModel);
            Allanex.Client.IndexTools.IndexingStateChanged += OnIndexingStateChangedAsync;
            Allanex.Client.IndexTools.FileDocumented += (sender, e) => { lock (ViewModel.indexedFilesLock) { ViewModel.IndexedFiles.Add(e.Message); } };
        }
    }
}
