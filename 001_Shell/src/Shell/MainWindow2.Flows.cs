using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Hardcodet.Wpf.TaskbarNotification;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Nito.AsyncEx;
using Allanex.Client;
using Allanex.Client.Properties;
using Allanex.Indexing;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		private async void OnAddLibraryClick(object sender, RoutedEventArgs e)
		{
			LibraryEditorWindow editor = new LibraryEditorWindow(null);
			string libName = string.Empty;
			if (!editor.ShowDialog().Value)
			{
				return;
			}
			ViewModel.StatusInfo = editor.StatusMessage;
			libName = editor.Library.LibName;
			LibTools.AvailableLibsUpdate = true;
			SaveSelectedLibraries();
			await RebuildIndexAsync();
			// The index is rebuilt before this prompt, and the index is saved whether or not
			// indexing is chosen.
			if (!string.IsNullOrWhiteSpace(libName))
			{
				MessageDialogResult result = await DialogManager.ShowMessageAsync(this, StringLookup.GetString(-694675494) + libName, StringLookup.GetString(-694675466), MessageDialogStyle.AffirmativeAndNegative);
				if (result == MessageDialogResult.Affirmative)
				{
					IndexingWindow.Show();
					IndexingWindow.BringIntoView();
					StartIndexing(libName);
				}
			}
			await SaveIndexAsync();
		}

		private async void OnTypeFilterClick(object sender, RoutedEventArgs e)
		{
			ToggleButton toggle = (ToggleButton)e.Source;
			if (toggle == null)
			{
				return;
			}
			// Captured before any settings reload, so the empty-result check further down uses the
			// count from before the reload.
			int previousCount = LibraryView.Count;
			// Settings are reloaded only when the loaded document count, doubles included, differs
			// from the central hit count.
			if (LibTools.LoadedDocsIncludingDoubles != LibTools.CentralresulthitsCount())
			{
				await LoadSettingsAsync();
			}
			// DeferRefresh batches the filter changes below into one view refresh when this block
			// ends, including on the early return.
			using (LibraryView.DeferRefresh())
			{
				// The toggle's Grid may hold only Labels, and one must be the caption, or Cast or
				// First throws.
				Label label = ((Grid)toggle.Content).Children.Cast<Label>().First(IsCaptionLabel);
				if (toggle.IsChecked == true)
				{
					// Checking one toggle unchecks every sibling ToggleButton, so at most one type
					// filter is active.
					int childCount = VisualTreeHelper.GetChildrenCount(toggle.Parent);
					for (int i = 0; i < childCount; i++)
					{
						ToggleButton other = VisualTreeHelper.GetChild(toggle.Parent, i) as ToggleButton;
						if (other != null && other != toggle)
						{
							other.IsChecked = false;
						}
					}
					// With no results the filter stays cleared and ActiveTypePattern keeps its old
					// value.
					LibraryView.Filter = null;
					if (previousCount == 0 || SearchResults == null || ViewModel.Resultitemscol.Count == 0 || SearchResults.Count == 0)
					{
						return;
					}
					string text = label.Content.ToString();
					if (text == StringLookup.GetString(-694631079))
					{
						ActiveTypePattern = TypePattern2;
					}
					else if (text == StringLookup.GetString(-694631092))
					{
						ActiveTypePattern = TypePattern3;
					}
					else if (text == StringLookup.GetString(-694631045))
					{
						ActiveTypePattern = TypePattern1;
					}
					else if (text == StringLookup.GetString(-694663796))
					{
						ActiveTypePattern = TypePattern4;
					}
					else if (text == StringLookup.GetString(-694631065))
					{
						ActiveTypePattern = TypePattern5;
					}
					else if (text == StringLookup.GetString(-694631147))
					{
						ActiveTypePattern = TypePattern6;
					}
					else if (text == StringLookup.GetString(-694631161))
					{
						ActiveTypePattern = TypePattern7;
					}
					// Caption text that matches no type leaves the previous ActiveTypePattern in
					// place.
					if (LibraryView.Filter == null)
					{
						LibraryView.Filter = TypeFilter;
					}
				}
				else
				{
					LibraryView.Filter = null;
					ActiveTypePattern = null;
				}
			}
		}

		/// <summary>
		/// True only when the session is valid, the role reaches minRole and a non-empty shared key
		/// comes back.
		/// </summary>
		private async Task<bool> IsLibAvailableAsync(int minRole, bool silent)
		{
			string emailAdress = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
			string pass = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
			SelraNix.SetAllanexCredidentials(emailAdress, pass);
			if (!await SelraNix.GetValidSessionAsync())
			{
				return false;
			}
			if (SelraNix.SessionInfo.role_allanex_id < minRole)
			{
				// Silent hides only the upgrade dialog. A missing key still shows a message box.
				if (silent)
				{
					return false;
				}
				MetroDialogSettings metroDialogSettings = new MetroDialogSettings
				{
					AffirmativeButtonText = StringLookup.GetString(-694654965),
					AnimateShow = true,
					NegativeButtonText = StringLookup.GetString(-694654942),
					ColorScheme = MetroDialogColorScheme.Accented
				};
				MessageDialogResult answer = await DialogManager.ShowMessageAsync(this, StringLookup.GetString(-694676680), StringLookup.GetString(-694677290), MessageDialogStyle.AffirmativeAndNegative, metroDialogSettings);
				if (answer == MessageDialogResult.Negative)
				{
					return false;
				}
				// Opening this target still returns false, the same as declining.
				Process.Start(StringLookup.GetString(-694654552));
				return false;
			}
			string key = await SelraNix.GetPediaSASKeyAsync();
			if (key == string.Empty)
			{
				MessageBox.Show(StringLookup.GetString(-694677368));
				return false;
			}
			return true;
		}

		private async Task ShowDocumentAsync(LibTools.ResultItem item)
		{
			ResultItemContext context = new ResultItemContext();
			context.Window = this;
			context.Item = item;
			// Cancels the previous document's token before a new one replaces it, so its
			// related-document load can stop.
			documentCancellation?.Cancel();
			ViewModel.VisibleTabIndex = 2;
			if (ViewModel.IsDocTrailsFlyoutOpen)
			{
				ViewModel.IsDocTrailsFlyoutOpen = false;
			}
			try
			{
				// Any failure reading the session role is ignored, and the info line simply stays
				// hidden.
				if (SelraNix.SessionInfo.role_allanex_id <= 1)
				{
					ViewModel.IsInfoLineVisible = true;
					ViewModel.InfoLineText = StringLookup.GetString(-694667977);
					ViewModel.InfoLineUri = StringLookup.GetString(-694677529);
					ViewModel.InfoLineUriText = StringLookup.GetString(-694674231);
				}
			}
			catch
			{
			}
			CurrentResultItem = context.Item;
			ViewModel.iAllanexForensicsDoc = context.Item;
			ViewModel.iAllanexOpenJournalArticles.Clear();
			ViewModel.iAllanexOwnRelatedDocs.Clear();
			ViewModel.iSelraNixdRelatedDocs.Clear();
			ViewModel.iAllanexAllKeywords = string.Empty;
			documentCancellation = new CancellationTokenSource();
			try
			{
				KeywordUpdateClosure keywords = new KeywordUpdateClosure();
				keywords.Context = context;
				keywords.Key = string.Empty;
				// More than 5 bytes counts as cached compressed text. Otherwise the text is
				// fetched by LuceneDocID and cached on both item references.
				if (CurrentResultItem.enc != null && CurrentResultItem.enc.Length > 5)
				{
					keywords.Key = await Index.Provider.DecompressAsync(CurrentResultItem.enc);
				}
				else
				{
					try
					{
						byte[] array = IndexTools.GetEncTextDoc(keywords.Context.Item.LuceneDocID);
						keywords.Context.Item.enc = array;
						CurrentResultItem.enc = array;
						keywords.Key = await Index.Provider.DecompressAsync(array);
					}
					catch
					{
					}
				}
				// Keeps at most 250 characters: a 1000-character text gives its first 250 plus the
				// suffix. A failed fetch leaves only the suffix.
				ViewModel.iAllanexTextExtract = keywords.Key.Substring(0, Math.Min(keywords.Key.Length, 250)) + StringLookup.GetString(-694680742);
				if (await CheckDocAccessAsync(2, true))
				{
					// Not awaited. Keyword work continues after this method returns.
					Task.Run(keywords.ApplyKeywords).ContinueWith<Task>(OnKeywordsAppliedAsync);
				}
				else
				{
					ViewModel.iAllanexAllKeywords = StringLookup.GetString(-694665303);
					keywordsTextBlock.FontSize = 10.0;
					keywordsTextBlock.FontStyle = FontStyles.Italic;
				}
				Task task = new Task(keywords.ReloadDocument);
				task.Start();
				LoadRelatedDocsAsync(documentCancellation.Token);
			}
			catch (Exception ex)
			{
				MessageBox.Show(StringLookup.GetString(-694631941) + ex.Message);
			}
		}

		private async Task LoadSharedPediaListsAsync(bool quiet)
		{
			if (!Utils.isOnline)
			{
				if (!quiet)
				{
					MessageBox.Show(StringLookup.GetString(-694674281), StringLookup.GetString(-694654954));
				}
				return;
			}
			if (!await IsLibAvailableAsync(2, quiet))
			{
				if (!quiet)
				{
					MessageBox.Show(StringLookup.GetString(-694674263), StringLookup.GetString(-694654954));
				}
				return;
			}
			// With no owner name the method returns without any message, even when not quiet.
			if (string.IsNullOrEmpty(ownerName))
			{
				return;
			}
			// The lock keeps concurrent refreshes from interleaving the clear and refill of
			// SharedKNBs.
			using (await sharedListLock.LockAsync())
			{
				sharedPediaLists.Clear();
				sharedPediaLists = await SelraNix.GetSharedAllanexPediaListsR(ownerName);
				ViewModel.SharedKNBs.Clear();
				foreach (AllanexPediaListR list in sharedPediaLists)
				{
					PediaMatcher matcher = new PediaMatcher();
					matcher.TargetList = list;
					// Only lists with no matching own pedia are added, so none appears twice.
					if (ViewModel.AllanexPedias.FirstOrDefault(matcher.MatchesPedia) == null)
					{
						ViewModel.SharedKNBs.Add(matcher.TargetList);
					}
				}
				if (ViewModel.SharedKNBs.Count > 0)
				{
					ViewModel.Shared_HeaderKNBText = StringLookup.GetString(-694680338) + ViewModel.SharedKNBs.Count + StringLookup.GetString(-694680423);
					sharedPediaCount = ViewModel.SharedKNBs.Count;
					ViewModel.Expanded_SharedKNBListBox = true;
					TrayIcon.ShowBalloonTip(StringLookup.GetString(-694654954), StringLookup.GetString(-694674422), BalloonIcon.Info);
				}
				else
				{
					ViewModel.Shared_HeaderKNBText = StringLookup.GetString(-694680512);
					ViewModel.Expanded_SharedKNBListBox = false;
				}
			}
		}
	}
}
