/*
 * Code-behind for the main window that runs background indexing, exports and prints search
 * results, and opens links, shortcuts and side panels. One shared IdleMonitor polls the time since
 * the last mouse or keyboard input. When that time reaches the configured threshold,
 * OnIdleTimerTick restarts the indexing services and puts the monitor into idle mode. The next
 * user input raises OnIndexingResumeTick, which restores the normal polling interval and
 * interrupts a running indexer. Nothing ticks until ApplyIndexingSettings has enabled the timer.
 * The document panel is expanded to full size by ShowDocumentPanel before it is printed or copied
 * as a picture, and the click handlers restore the normal layout afterwards.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace Shell
{
	public sealed partial class MainWindow2 : MahApps.Metro.Controls.MetroWindow
	{
		/// <summary>
		/// Indexes a library by name, first checking whether it belongs to the team libraries.
		/// </summary>
		private void StartIndexing(string libName)
		{
			bool isTeamLib = false;
			// Non-team libraries use the index folder from settings as their source folder.
			string libFolder = Allanex.Client.Properties.Settings.Default.IndexFolder;
			// FindIndex returns -1 when no team library has this exact, case-sensitive name, so
			// the defaults above stay in place.
			int libIndex = Allanex.Client.LibTools.AvailableLibsTeam.FindIndex(delegate(Allanex.Client.LibTools.LibInfo x)
			{
				return x.LibName == libName;
			});
			if (libIndex >= 0)
			{
				isTeamLib = true;
				libFolder = Allanex.Client.LibTools.AvailableLibsTeam[libIndex].LibFolder;
			}
			// The index folder argument always comes from settings, even when libFolder was
			// replaced by a team library's folder.
			Allanex.Client.IndexTools.BeginIndexing(libName, Allanex.Client.Properties.Settings.Default.IndexFolder, 2, libFolder, isTeamLib);
		}

		private void OnShowReportClick(object sender, RoutedEventArgs e)
		{
			IndexingWindow.Show();
		}

		private void OnRestartIndexingClick(object sender, RoutedEventArgs e)
		{
			Allanex.Client.LibTools.RestartIndexingServices(2, Allanex.Client.Properties.Settings.Default.IndexFolder, true);
		}

		public static void ApplyIndexingSettings()
		{
			// The poll interval is a tenth of the threshold, rounded up. A threshold of 300 gives
			// 30 seconds and 5 gives 1. A threshold of 0 gives 0, which SetInterval raises to 1
			// second.
			int interval = (int)Math.Ceiling(Allanex.Client.Properties.Settings.Default.IdleThreshold / 10.0);
			GetIdleMonitor().SetThreshold(Allanex.Client.Properties.Settings.Default.IdleThreshold);
			GetIdleMonitor().SetInterval(interval);
			GetIdleMonitor().SetEnabled(Allanex.Client.Properties.Settings.Default.EnableBackgroundIndexing);
		}

		/// <summary>
		/// Called by the monitor on every tick while not in idle mode and the user has been idle at
		/// least the threshold, so it fires again each tick until the condition below lets it
		/// switch modes.
		/// </summary>
		private static void OnIdleTimerTick(object sender, EventArgs e)
		{
			// Background indexing starts only when no indexing is running and the indexers are not
			// still winding down. Otherwise nothing changes and the next tick checks again.
			if (!Allanex.Client.IndexTools.Indexing && !Allanex.Client.IndexTools.GetStatus_WaitUntilAllIndexersEnded())
			{
				// Registers the wake-up handler before idle mode is set, so the first input seen
				// in idle mode already reaches it.
				GetIdleMonitor().AddInputHandler(new EventHandler(MainWindow2.OnIndexingResumeTick));
				GetIdleMonitor().SetIdleMode(true);
				// A 1-second interval lets the monitor notice returning input within about a
				// second.
				GetIdleMonitor().SetInterval(1);
				MainWindow2.Instance.SetStatus("Background Indexing activated.");
				AllanexBackend.AllanexProtocol.Add("[has been activating the BACKGROUND INDEXING]");
				Allanex.Client.LibTools.RestartIndexingServices(0, Allanex.Client.Properties.Settings.Default.IndexFolder, Allanex.Client.Properties.Settings.Default.DEBUG);
			}
		}

		/// <summary>
		/// Runs on the first tick in idle mode that sees recent input. It removes itself so it
		/// fires only once per idle period. Removal works with a new delegate because delegates to
		/// the same static method compare equal.
		/// </summary>
		private static void OnIndexingResumeTick(object sender, EventArgs e)
		{
			GetIdleMonitor().RemoveInputHandler(new EventHandler(MainWindow2.OnIndexingResumeTick));
			// Same ceiling-of-a-tenth formula as in ApplyIndexingSettings, applied to the value
			// from GetThreshold().
			GetIdleMonitor().SetInterval((int)Math.Ceiling(GetIdleMonitor().GetThreshold() / 10.0));
			GetIdleMonitor().SetIdleMode(false);
			// If idle indexing is still running when the user comes back, it is interrupted rather
			// than left to compete for resources.
			if (Allanex.Client.IndexTools.Indexing)
			{
				MainWindow2.Instance.SetStatus("Indexing canceled because a search is in progress, AllanexIndexer stopped.");
				Allanex.Client.IndexTools.InterruptIndexing();
			}
		}

		private void OnToggleLargePreviewClick(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Show_LargeSearchPreview = !this.ViewModel.Show_LargeSearchPreview;
		}

		/// <summary>
		/// Returns null when the path has no dot, an empty string on any failure (including a
		/// non-.lnk extension), and otherwise the target path read from the shortcut.
		/// </summary>
		private string ReadShortcutTarget(string path)
		{
			// A path without any dot returns null before the try block, unlike other failures,
			// which return an empty string.
			if (!path.Contains('.'))
			{
				return null;
			}
			string result;
			try
			{
				// Any exception, including this one, a missing file or a short read, lands in the
				// catch and gives an empty string.
				if (Path.GetExtension(path).ToLower() != ".lnk")
				{
					throw new Exception("Not a shortcut!");
				}
				using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read))
				{
					using (BinaryReader binaryReader = new BinaryReader(fileStream))
					{
						// Reads the 32-bit value at byte 20. If its lowest bit is set, reads a
						// 16-bit length at byte 76 and skips that many bytes past it.
						fileStream.Seek(20L, SeekOrigin.Begin);
						if ((binaryReader.ReadUInt32() & 1U) == 1U)
						{
							fileStream.Seek(76L, SeekOrigin.Begin);
							uint skip = binaryReader.ReadUInt16();
							fileStream.Seek(skip, SeekOrigin.Current);
						}
						// position marks the start of the next block. Its first 32-bit value is
						// the block's end offset, and the value 16 bytes in is the offset of the
						// text, both relative to position.
						long position = fileStream.Position;
						uint textEnd = binaryReader.ReadUInt32();
						fileStream.Seek(12L, SeekOrigin.Current);
						uint textStart = binaryReader.ReadUInt32();
						fileStream.Seek(position + textStart, SeekOrigin.Begin);
						// The length is the block end minus the current offset, less 2. For
						// example, with position 100, textEnd 60 and textStart 28, the stream is
						// at 128 and 60 + 100 - 128 - 2 = 30, which is passed to ReadChars as a
						// character count.
						long length = textEnd + position - fileStream.Position - 2L;
						string text = new string(binaryReader.ReadChars((int)length));
						// If the text contains a double null, the part from there through the next
						// pair of backslashes and on to the following null is cut out, and the
						// remaining pieces are joined.
						int fieldStart = text.IndexOf("\0\0");
						if (fieldStart > -1)
						{
							int fieldEnd = text.IndexOf("\\\\", fieldStart + 2) + 2;
							fieldEnd = text.IndexOf('\0', fieldEnd) + 1;
							string before = text.Substring(0, fieldStart);
							string after = text.Substring(fieldEnd);
							return before + after;
						}
						return text;
					}
				}
			}
			catch
			{
				result = string.Empty;
			}
			return result;
		}

		private void OnExportReportClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// Builds a CSV with two header lines, a blank line and a column header, then one
				// row per result item.
				StringBuilder report = new StringBuilder();
				report.Append("Query: " + MainWindow2.LastQuery);
				report.AppendLine();
				report.Append("Time: " + DateTime.Now);
				report.AppendLine();
				report.Append("Results : ");
				report.AppendLine();
				report.AppendLine();
				report.Append("Name,Cluster,Path");
				report.AppendLine();
				string folder = string.Empty;
				foreach (Allanex.Client.LibTools.ResultItem resultItem in this.ViewModel.Resultitemscol)
				{
					// The greedy first group keeps everything before the last backslash, so
					// "C:\Docs\a.txt" becomes "C:\Docs". A path with no backslash does not match
					// and is kept as is.
					folder = Regex.Replace(resultItem.path, "(.*)((\\\\*)\\\\)(.*)", "$1");
					report.Append(string.Format("{0},{1},{2}", new object[]
					{
						resultItem.File,
						resultItem.cluster,
						folder
					}));
					report.AppendLine();
				}
				// Three random characters keep repeated exports from overwriting each other. The
				// file is written to the current working directory and opened with its associated
				// application.
				string suffix = Path.GetRandomFileName().Substring(0, 3);
				File.WriteAllText("ALLANEX_SEARCH_RESULTS_" + suffix + ".csv", report.ToString());
				Process.Start("ALLANEX_SEARCH_RESULTS_" + suffix + ".csv");
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message);
			}
		}

		private async void OnExitClick(object sender, RoutedEventArgs e)
		{
			// This is set before the window closes, so the close handler lets it close; it stays
			// set only when the close was confirmed.
			MainWindow2.IsClosingRequested = true;
			await this.ShutdownIndexingAsync();
			MainWindow2.IsClosingRequested = this.closeAfterShutdown;
		}

		private void OnShowHelpClick(object sender, RoutedEventArgs e)
		{
			AppLifecycle.OpenHandbook();
		}

		private void OnOpenFolderClick(object sender, RoutedEventArgs e)
		{
			// Licensed users get the handbook path from the local cache handed to Explorer. Others
			// get a subfolder of DataFolder.
			if (LicenseCheck.IsLicensed())
			{
				string arguments = Path.Combine(AppHelpers.GetLocalCachePath(), "Manual\\Allanex_Client_Handbook.pdf");
				Process.Start("explorer.exe", arguments);
				return;
			}
			Process.Start("explorer.exe", Path.Combine(MainWindow2.DataFolder, "MoveToLocalAppData\\emojione.com"));
		}

		/// <summary>
		/// Expands the panel for printing, prints it, then restores the scrolling, status and
		/// refresh controls and hides the progress panel, whether or not the print dialog was
		/// cancelled.
		/// </summary>
		private void OnShowDocumentClick(object sender, RoutedEventArgs e)
		{
			this.ShowDocumentPanel();
			this.PrintDocument(this.Document);
			this.DocumentViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			this.StatusPanel.Visibility = Visibility.Visible;
			this.RefreshButton.Visibility = Visibility.Visible;
			this.ProgressPanel.Visibility = Visibility.Collapsed;
		}

		private void OnLinkRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			string text = e.Uri.ToString();
			// Every U+0005 character is removed from the link before it is checked.
			if (text.Contains(new string(new char[]
			{
				'\u0005'
			})))
			{
				text = text.Replace(new string(new char[]
				{
					'\u0005'
				}), string.Empty);
			}
			if (!MainWindow2.IsWebLink(text))
			{
				// Links that are not absolute http, https or mailto are marked handled and not
				// opened, so the hyperlink does not navigate itself.
				e.Handled = true;
				return;
			}
			try
			{
				Process process = new Process();
				ProcessStartInfo startInfo = new ProcessStartInfo(text);
				process.StartInfo = startInfo;
				process.Start();
			}
			catch
			{
			}
			// Marked handled even when starting the process failed, because that exception is
			// swallowed above.
			e.Handled = true;
		}

		private static bool IsWebLink(string link)
		{
			Uri uri;
			if (!Uri.TryCreate(link, UriKind.Absolute, out uri))
			{
				return false;
			}
			return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;
		}

		private void OnToggleAllanexLargePreviewClick(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Show_iAllanexLargeSearchPreview = !this.ViewModel.Show_iAllanexLargeSearchPreview;
		}

		/// <summary>
		/// Expands every section, lifts the list height limits and fixes the viewer at 800 wide
		/// with scrolling off. The whole content is laid out at once, and each UpdateLayout call
		/// makes ActualWidth and ActualHeight current before the panel is printed or captured.
		/// </summary>
		private void ShowDocumentPanel()
		{
			this.ViewModel.Show_iAllanexLargeSearchPreview = true;
			this.StatusPanel.Visibility = Visibility.Hidden;
			this.RefreshButton.Visibility = Visibility.Hidden;
			this.ProgressPanel.Visibility = Visibility.Visible;
			this.ServicesExpander.IsExpanded = true;
			this.LibrariesExpander.IsExpanded = true;
			this.ResultsExpander.IsExpanded = true;
			this.DetailsExpander.IsExpanded = true;
			this.DetailsListView.MaxHeight = double.PositiveInfinity;
			this.DetailsListView.UpdateLayout();
			this.LibraryListView.MaxHeight = double.PositiveInfinity;
			this.LibraryListView.UpdateLayout();
			this.ResultsListView.MaxHeight = double.PositiveInfinity;
			this.ResultsListView.UpdateLayout();
			this.DocumentViewer.Width = 800.0;
			this.DocumentViewer.UpdateLayout();
			this.Document.UpdateDefaultStyle();
			this.DocumentViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
		}

		private void OnDocumentLoadedClick(object sender, RoutedEventArgs e)
		{
			this.ShowDocumentPanel();
			this.CopyDocumentPicture(this.Document);
			this.DocumentViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			this.StatusPanel.Visibility = Visibility.Visible;
			this.RefreshButton.Visibility = Visibility.Visible;
			this.ProgressPanel.Visibility = Visibility.Collapsed;
		}

		private void OnListViewSizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.ResizeSecondColumn(sender as ListView);
		}

		/// <summary>
		/// Gives column 1 whatever width the other columns and a vertical scrollbar leave. The
		/// ListView's View must be a GridView with at least two columns.
		/// </summary>
		public void ResizeSecondColumn(ListView listview)
		{
			int fillColumn = 1;
			double remainingWidth = listview.ActualWidth - SystemParameters.VerticalScrollBarWidth;
			for (int i = 0; i < (listview.View as GridView).Columns.Count; i++)
			{
				if (i != fillColumn)
				{
					// For example, a width of 500 with a 17-pixel scrollbar and other columns of
					// 100 and 80 leaves 303. If nothing is left, the column falls back to 20.
					remainingWidth -= (listview.View as GridView).Columns[i].ActualWidth;
				}
			}
			(listview.View as GridView).Columns[fillColumn].Width = ((remainingWidth <= 0.0) ? 20.0 : remainingWidth);
		}

		private void OnToggleTrailsClick(object sender, RoutedEventArgs e)
		{
			// Closes the details side panel first, so it and the trails flyout are not open
			// together.
			if (this.IsDetailsShown)
			{
				this.HideSidePanel();
			}
			this.ViewModel.IsDocTrailsFlyoutOpen = !this.ViewModel.IsDocTrailsFlyoutOpen;
		}

		private void OnFlyoutMouseDown(object sender, MouseButtonEventArgs e)
		{
			this.ViewModel.IsDocTrailsFlyoutOpen = !this.ViewModel.IsDocTrailsFlyoutOpen;
		}

		private void OnToggleDocTrailsClick(object sender, RoutedEventArgs e)
		{
			this.ViewModel.IsDocTrailsFlyoutOpen = !this.ViewModel.IsDocTrailsFlyoutOpen;
		}

		private void OnOpenWeblinkClick(object sender, RoutedEventArgs e)
		{
			// Walks up the visual tree from the clicked element to its ListBoxItem. A click
			// outside any item finds none and does nothing.
			DependencyObject element = (DependencyObject)e.OriginalSource;
			while (element != null && !(element is ListBoxItem))
			{
				element = VisualTreeHelper.GetParent(element);
			}
			if (element == null)
			{
				return;
			}
			// The item's content must be a LibraryEntry; any other content makes this cast throw.
			global::LibraryEntry entry = (global::LibraryEntry)((ListBoxItem)element).Content;
			if (string.IsNullOrEmpty(entry.Weblink) || !MainWindow2.IsWebLink(entry.Weblink))
			{
				return;
			}
			try
			{
				Process.Start(entry.Weblink);
			}
			catch (Win32Exception ex)
			{
				// Only a Win32Exception with this one error code is shown; other Win32Exceptions
				// are ignored silently.
				if (ex.ErrorCode == -2147467259)
				{
					MessageBox.Show(ex.Message);
				}
			}
			catch (Exception error)
			{
				MessageBox.Show(error.Message);
			}
		}

		/// <summary>
		/// Setting Topmost on and straight off brings the window in front of other windows without
		/// keeping it above them.
		/// </summary>
		private void PulseTopmost(object sender, EventArgs e)
		{
			base.Topmost = true;
			base.Topmost = false;
		}

		private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
		{
			this.ViewModel.IsWebWindowVisible = false;
			this.ViewModel.IsSettingsFlyoutOpen = true;
		}

		private void OnExternalLinkNavigate(object sender, RequestNavigateEventArgs e)
		{
			if (e.Uri == null || !MainWindow2.IsWebLink(e.Uri.ToString()))
			{
				return;
			}
			try
			{
				Process process = new Process();
				ProcessStartInfo startInfo = new ProcessStartInfo(e.Uri.ToString());
				process.StartInfo = startInfo;
				process.Start();
			}
			catch
			{
			}
		}

		private void HideInfoLine(object sender, RoutedEventArgs e)
		{
			this.ViewModel.IsInfoLineVisible = false;
		}

		private void OnShowAboutClick(object sender, RoutedEventArgs e)
		{
			FileParseTestWindow window = new FileParseTestWindow();
			window.Show();
		}

		/// <summary>
		/// The first click while PromptState is 0 only relabels the buttons and stops the auto
		/// close. Any later click closes the flyout almost at once and saves askForFeedback as
		/// false, so the choice persists.
		/// </summary>
		private void OnFirstRunPromptClick(object sender, RoutedEventArgs e)
		{
			this.PromptClickCount += 1;
			this.FeedbackFlyout.IsAutoCloseEnabled = false;
			if (this.PromptState == 0 && this.PromptClickCount == 1)
			{
				this.FeedbackYesButton.Content = "Send Now";
				this.FeedbackNoButton.Content = "Whats wrong with Allanex???";
				this.FeedbackFlyout.Header = "Give us Feedback! (closes after 'X' click.)";
				return;
			}
			this.FeedbackFlyout.AutoCloseInterval = 1L;
			this.FeedbackFlyout.IsAutoCloseEnabled = true;
			Allanex.Client.Properties.Settings.Default.askForFeedback = false;
			Allanex.Client.Properties.Settings.Default.Save();
		}

		private void ResetPromptState(object sender, RoutedEventArgs e)
		{
			// Restores the long auto-close delay and zeroes both counters, so the next click on
			// the prompt counts as the first again.
			this.FeedbackFlyout.AutoCloseInterval = 40000L;
			this.FeedbackFlyout.IsAutoCloseEnabled = true;
			this.PromptState = 0;
			this.PromptClickCount = 0;
		}

		/// <summary>
		/// The single IdleMonitor shared by all static indexing handlers. It is created lazily by
		/// GetIdleMonitor.
		/// </summary>
		private static IdleMonitor idleMonitor;

		/// <summary>
		/// The idle monitor of background indexing; its idle tick is OnIdleTimerTick.
		/// </summary>
		private static IdleMonitor GetIdleMonitor()
		{
			// Created on first use with OnIdleTimerTick as its idle handler. Its DispatcherTimer
			// starts disabled and runs on the dispatcher of the thread that first calls this.
			if (MainWindow2.idleMonitor == null)
			{
				MainWindow2.idleMonitor = new IdleMonitor(new EventHandler(MainWindow2.OnIdleTimerTick));
			}
			return MainWindow2.idleMonitor;
		}

		/// <summary>
		/// Checks every interval how long the user has not touched mouse or keyboard. Past the
		/// threshold (seconds) it raises the idle tick once; in idle mode any input raises the
		/// handlers added with AddInputHandler(EventHandler).
		/// </summary>
		private sealed class IdleMonitor
		{
			private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

			private readonly EventHandler idleTick;

			private EventHandler inputTick;

			private int threshold;

			private bool idleMode;

			public IdleMonitor(EventHandler idle)
			{
				this.idleTick = idle;
				this.timer.Tick += this.OnTick;
			}

			public void SetThreshold(int seconds)
			{
				this.threshold = seconds;
			}

			public void SetIdleMode(bool idle)
			{
				this.idleMode = idle;
			}

			public void SetInterval(int seconds)
			{
				// Intervals below 1 second, including 0 and negatives, are raised to 1 second.
				this.timer.Interval = TimeSpan.FromSeconds(Math.Max(1, seconds));
			}

			public void SetEnabled(bool enabled)
			{
				this.timer.IsEnabled = enabled;
			}

			public void AddInputHandler(EventHandler handler)
			{
				this.inputTick += handler;
			}

			public void RemoveInputHandler(EventHandler handler)
			{
				this.inputTick -= handler;
			}

			public int GetThreshold()
			{
				return this.threshold;
			}

			/// <summary>
			/// Outside idle mode, the idle tick is raised on each poll once idle time reaches the
			/// threshold. In idle mode, input handlers are raised when the idle time is shorter
			/// than one interval, meaning input arrived since the previous poll.
			/// </summary>
			private void OnTick(object sender, EventArgs e)
			{
				double idleSeconds = IdleMonitor.GetIdleSeconds();
				if (!this.idleMode && idleSeconds >= this.threshold)
				{
					this.idleTick(this, e);
				}
				else if (this.idleMode && idleSeconds < this.timer.Interval.TotalSeconds && this.inputTick != null)
				{
					this.inputTick(this, e);
				}
			}

			private static double GetIdleSeconds()
			{
				LastInputInfo info = new LastInputInfo();
				// The structure's size must be filled in before the call, as the Windows API
				// requires.
				info.Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(info);
				if (!IdleMonitor.GetLastInputInfo(ref info))
				{
					// On failure the idle time reads as 0. That never reaches a positive
					// threshold, and in idle mode it counts as fresh input.
					return 0.0;
				}
				// The subtraction is done in 32-bit ticks and then read as unsigned, so it stays
				// correct when the millisecond tick counter wraps. For example, 10000 - 4000 gives
				// 6.0 seconds.
				return (uint)(Environment.TickCount - (int)info.Time) / 1000.0;
			}

			[System.Runtime.InteropServices.DllImport("user32.dll")]
			private static extern bool GetLastInputInfo(ref LastInputInfo info);

			private struct LastInputInfo
			{
				public uint Size;

				public uint Time;
			}
		}

		/// <summary>
		/// Prints the report panel.
		/// </summary>
		private void PrintDocument(FrameworkElement document)
		{
			PrintDialog printDialog = new PrintDialog();
			// ShowDialog returns null or false when the user cancels, and then nothing is printed.
			if (printDialog.ShowDialog() == true)
			{
				printDialog.PrintVisual(document, "Allanex");
			}
		}

		/// <summary>
		/// Copies a picture of the report panel to the clipboard.
		/// </summary>
		private void CopyDocumentPicture(FrameworkElement document)
		{
			// The bitmap is at 96 DPI, so pixels equal device-independent units. Sizes are rounded
			// up, so a width of 800.4 gives 801 pixels.
			System.Windows.Media.Imaging.RenderTargetBitmap picture = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(document.ActualWidth), (int)Math.Ceiling(document.ActualHeight), 96.0, 96.0, PixelFormats.Pbgra32);
			picture.Render(document);
			Clipboard.SetImage(picture);
		}
	}
}
