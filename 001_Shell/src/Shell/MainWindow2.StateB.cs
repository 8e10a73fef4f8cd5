using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Nito.AsyncEx;
using Allanex.Client;

namespace Shell
{
	public sealed partial class MainWindow2
	{
		private bool closeAfterShutdown;

		private bool askFirstOnClose;

		private bool askSecondOnClose;

		private bool closePromptConfirmed;

		private int PromptState;

		private int PromptClickCount;

		private List<string> app = new List<string>();

		private List<string> apr = new List<string>();

		private readonly List<AllanexPedia> aow = new List<AllanexPedia>();

		private List<AllanexPediaListR> sharedPediaLists = new List<AllanexPediaListR>();

		private readonly AsyncLock sharedListLock = new AsyncLock();

		private int sharedPediaCount;

		private Regex ActiveTypePattern;

		private bool skipSelectionSync;

		private CancellationTokenSource previewCancellation = new CancellationTokenSource();

		private CancellationTokenSource rebuildCancellation;

		private List<FileInfo> RecentFiles = new List<FileInfo>();

		private bool IsConfirmingShare;

		private static LibTools.ResultItem SelectedResult;

		private static readonly Stopwatch indexingIndicator = new Stopwatch();

		private static readonly Regex SupportedExtensions = new Regex(@"^\.(pdf|docx?|xlsx?|pptx?|txt|rtf|html?|odt)$");

		private static string contactListPath
		{
			get { return Path.Combine(DataFolder, "contacts.txt"); }
		}

		private string pediaFolderPath
		{
			get { return Path.Combine(DataFolder, "Pedias"); }
		}

		private string HtmlTemplate
		{
			get { return File.ReadAllText(Path.Combine(DataFolder, "defaultConfigs", "map.html")); }
		}
	}
}
