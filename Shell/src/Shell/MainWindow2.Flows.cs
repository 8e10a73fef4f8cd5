/*
 * Covers several user flows of the main window: adding a library and then rebuilding and
 * optionally indexing it, filtering the result list by document type, checking account access,
 * opening a result document, and loading pedia lists shared with the owner. IsLibAvailableAsync is
 * the gate that ShowDocumentAsync and LoadSharedPediaListsAsync rely on. OnTypeFilterClick sets
 * ActiveTypePattern, which TypeFilter reads as the view's filter. ShowDocumentAsync sets
 * CurrentResultItem and a fresh documentCancellation token, and LoadRelatedDocsAsync then reads
 * both.
 */
using System;
using System.Collections.Generic;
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
		/// <summary>
		/// When the editor dialog is not confirmed, nothing changes. Otherwise the handler marks
		/// the available libraries for update, saves the selection and rebuilds the index, then
		/// offers to index the new library. SaveIndexAsync runs whichever answer is given.
		/// </summary>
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
			// The indexing prompt is skipped when the library has no usable name, because
			// StartIndexing is driven by that name.
			if (!string.IsNullOrWhiteSpace(libName))
			{
				MessageDialogResult result = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694675494) + libName, StringDecoder.GetString(-694675466), MessageDialogStyle.AffirmativeAndNegative);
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
			// The event source is expected to be the type filter toggle that was clicked.
			ToggleButton toggle = (ToggleButton)e.Source;
			if (toggle == null)
			{
				return;
			}
			// Captured before more results are loaded, so the empty-result check further down uses the
			// count from before the load.
			int previousCount = LibraryView.Count;
			// Remaining results are loaded only when the loaded document count, doubles included, differs
			// from the central hit count.
			if (LibTools.LoadedDocsIncludingDoubles != LibTools.CentralresulthitsCount())
			{
				await LoadRemainingResultsAsync();
			}
			// DeferRefresh holds back re-filtering until the block ends, so unchecking siblings
			// and swapping the filter cause one refresh instead of several.
			using (LibraryView.DeferRefresh())
			{
				// Each button's grid holds a numeric count label and a caption label, and only the
				// caption fails int parsing.
				Label label = ((Grid)toggle.Content).Children.Cast<Label>().First(IsCaptionLabel);
				if (toggle.IsChecked == true)
				{
					// Unchecking every other toggle under the same parent keeps the type filters
					// mutually exclusive.
					int childCount = VisualTreeHelper.GetChildrenCount(toggle.Parent);
					for (int i = 0; i < childCount; i++)
					{
						ToggleButton other = VisualTreeHelper.GetChild(toggle.Parent, i) as ToggleButton;
						if (other != null && other != toggle)
						{
							other.IsChecked = false;
						}
					}
					// Clearing first means an early return leaves the view unfiltered, and it lets
					// the null check after the caption match re-attach TypeFilter with the new
					// pattern.
					LibraryView.Filter = null;
					// With nothing loaded or shown there is nothing to filter, so
					// ActiveTypePattern is left as it was.
					if (previousCount == 0 || SearchResults == null || ViewModel.Resultitemscol.Count == 0 || SearchResults.Count == 0)
					{
						return;
					}
					string caption = label.Content.ToString();
					// When no caption matches, ActiveTypePattern keeps its previous value.
					if (caption == StringDecoder.GetString(-694631079))
					{
						ActiveTypePattern = TypePattern2;
					}
					else if (caption == StringDecoder.GetString(-694631092))
					{
						ActiveTypePattern = TypePattern3;
					}
					else if (caption == StringDecoder.GetString(-694631045))
					{
						ActiveTypePattern = TypePattern1;
					}
					else if (caption == StringDecoder.GetString(-694663796))
					{
						ActiveTypePattern = TypePattern4;
					}
					else if (caption == StringDecoder.GetString(-694631065))
					{
						ActiveTypePattern = TypePattern5;
					}
					else if (caption == StringDecoder.GetString(-694631147))
					{
						ActiveTypePattern = TypePattern6;
					}
					else if (caption == StringDecoder.GetString(-694631161))
					{
						ActiveTypePattern = TypePattern7;
					}
					if (LibraryView.Filter == null)
					{
						LibraryView.Filter = TypeFilter;
					}
				}
				else
				{
					// Unchecking clears both the filter and the pattern, so every result shows
					// again.
					LibraryView.Filter = null;
					ActiveTypePattern = null;
				}
			}
		}

		/// <summary>
		/// Returns true only when a valid session exists, the role id is at least minRole and a
		/// non-empty key is returned. For example, minRole 2 with role 1 gives false.
		/// </summary>
		private async Task<bool> IsLibAvailableAsync(int minRole, bool silent)
		{
			// Stored credentials are decrypted and set on every call, before the session is
			// validated.
			string emailAdress = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
			string pass = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
			SelraNix.SetAllanexCredidentials(emailAdress, pass);
			if (!await SelraNix.GetValidSessionAsync())
			{
				return false;
			}
			if (SelraNix.SessionInfo.role_allanex_id < minRole)
			{
				// silent only suppresses the role dialog. A missing key still shows a message box.
				if (silent)
				{
					return false;
				}
				MetroDialogSettings metroDialogSettings = new MetroDialogSettings
				{
					AffirmativeButtonText = StringDecoder.GetString(-694654965),
					AnimateShow = true,
					NegativeButtonText = StringDecoder.GetString(-694654942),
					ColorScheme = MetroDialogColorScheme.Accented
				};
				MessageDialogResult answer = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694676680), StringDecoder.GetString(-694677290), MessageDialogStyle.AffirmativeAndNegative, metroDialogSettings);
				if (answer == MessageDialogResult.Negative)
				{
					return false;
				}
				// Choosing the affirmative button starts the process target and still reports the
				// library as unavailable.
				Process.Start(StringDecoder.GetString(-694654552));
				return false;
			}
			string key = await SelraNix.GetPediaSASKeyAsync();
			if (key == string.Empty)
			{
				MessageBox.Show(StringDecoder.GetString(-694677368));
				return false;
			}
			return true;
		}

		private async Task ShowDocumentAsync(LibTools.ResultItem item)
		{
			ResultItemContext context = new ResultItemContext();
			context.Window = this;
			context.Item = item;
			// Cancelling the previous document's token stops its related-document load before the
			// shared view model lists are reset.
			documentCancellation?.Cancel();
			ViewModel.VisibleTabIndex = 2;
			if (ViewModel.IsDocTrailsFlyoutOpen)
			{
				ViewModel.IsDocTrailsFlyoutOpen = false;
			}
			// If reading the session role throws, the info line is simply not shown.
			try
			{
				if (SelraNix.SessionInfo.role_allanex_id <= 1)
				{
					ViewModel.IsInfoLineVisible = true;
					ViewModel.InfoLineText = StringDecoder.GetString(-694667977);
					ViewModel.InfoLineUri = StringDecoder.GetString(-694677529);
					ViewModel.InfoLineUriText = StringDecoder.GetString(-694674231);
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
			// The new token belongs to this document, so the next call can cancel its
			// related-document load.
			documentCancellation = new CancellationTokenSource();
			try
			{
				KeywordUpdateClosure keywords = new KeywordUpdateClosure();
				keywords.Context = context;
				keywords.DocumentText = string.Empty;
				// An enc longer than 5 bytes is treated as cached compressed text. Otherwise the
				// text is fetched by LuceneDocID and stored back on the item for reuse.
				if (CurrentResultItem.enc != null && CurrentResultItem.enc.Length > 5)
				{
					keywords.DocumentText = await Allanex.Indexing.Index.Provider.DecompressAsync(CurrentResultItem.enc);
				}
				else
				{
					// If the fetch fails, DocumentText stays empty and the extract holds only the
					// suffix.
					try
					{
						byte[] encodedText = IndexTools.GetEncTextDoc(keywords.Context.Item.LuceneDocID);
						keywords.Context.Item.enc = encodedText;
						CurrentResultItem.enc = encodedText;
						keywords.DocumentText = await Allanex.Indexing.Index.Provider.DecompressAsync(encodedText);
					}
					catch
					{
					}
				}
				// The extract is capped at 250 characters. A 1000-character text gives its first
				// 250 plus the suffix, and a 40-character text gives all 40.
				ViewModel.iAllanexTextExtract = keywords.DocumentText.Substring(0, Math.Min(keywords.DocumentText.Length, 250)) + StringDecoder.GetString(-694680742);
				// Keywords are computed only for role 2 or higher, checked silently. The task is
				// not awaited, and faults surface through OnKeywordsAppliedAsync.
				if (await IsLibAvailableAsync(2, true))
				{
					Task.Run(keywords.ApplyKeywords).ContinueWith<Task>(OnKeywordsAppliedAsync);
				}
				else
				{
					ViewModel.iAllanexAllKeywords = StringDecoder.GetString(-694665303);
					keywordsTextBlock.FontSize = 10.0;
					keywordsTextBlock.FontStyle = FontStyles.Italic;
				}
				// Neither the reload task nor LoadRelatedDocsAsync is awaited, so this method can
				// return before they finish.
				Task task = new Task(keywords.ReloadDocument);
				task.Start();
				LoadRelatedDocsAsync(documentCancellation.Token);
			}
			catch (Exception ex)
			{
				MessageBox.Show(StringDecoder.GetString(-694631941) + ex.Message);
			}
		}

		private async Task LoadSharedPediaListsAsync(bool quiet)
		{
			// The online and access checks run before the lock. quiet only suppresses their
			// message boxes.
			if (!Utils.isOnline)
			{
				if (!quiet)
				{
					MessageBox.Show(StringDecoder.GetString(-694674281), StringDecoder.GetString(-694654954));
				}
				return;
			}
			if (!await IsLibAvailableAsync(2, quiet))
			{
				if (!quiet)
				{
					MessageBox.Show(StringDecoder.GetString(-694674263), StringDecoder.GetString(-694654954));
				}
				return;
			}
			// Without an owner name there is nothing to query, so the method returns without a
			// message.
			if (string.IsNullOrEmpty(ownerName))
			{
				return;
			}
			// The async lock serializes overlapping refreshes so that Clear and Add on SharedKNBs
			// don't interleave.
			using (await sharedListLock.LockAsync())
			{
				sharedPediaLists?.Clear();
				sharedPediaLists = await SelraNix.GetSharedAllanexPediaListsR(ownerName);
				ViewModel.SharedKNBs.Clear();
				foreach (AllanexPediaListR list in sharedPediaLists)
				{
					PediaMatchClosure matcher = new PediaMatchClosure();
					matcher.listEntry = list;
					// Only lists with no matching entry in AllanexPedias are offered as shared.
					if (ViewModel.AllanexPedias.FirstOrDefault(matcher.MatchesPedia) == null)
					{
						ViewModel.SharedKNBs.Add(matcher.listEntry);
					}
				}
				// With 3 unmatched lists, for example, the header is built as prefix + 3 + suffix,
				// the count is stored, the list box is expanded and a balloon tip is shown.
				if (ViewModel.SharedKNBs.Count > 0)
				{
					ViewModel.Shared_HeaderKNBText = StringDecoder.GetString(-694680338) + ViewModel.SharedKNBs.Count + StringDecoder.GetString(-694680423);
					sharedPediaCount = ViewModel.SharedKNBs.Count;
					ViewModel.Expanded_SharedKNBListBox = true;
					TrayIcon.ShowBalloonTip(StringDecoder.GetString(-694654954), StringDecoder.GetString(-694674422), BalloonIcon.Info);
				}
				else
				{
					ViewModel.Shared_HeaderKNBText = StringDecoder.GetString(-694680512);
					ViewModel.Expanded_SharedKNBListBox = false;
				}
			}
		}

		/// <summary>
		/// The caption of a type filter button is its label that shows no count.
		/// </summary>
		private static bool IsCaptionLabel(Label label)
		{
			int count;
			return label.Content != null && !int.TryParse(label.Content.ToString(), out count);
		}

		private bool TypeFilter(object item)
		{
			// A null pattern lets every item pass.
			return ActiveTypePattern == null || ActiveTypePattern.IsMatch(((LibTools.ResultItem)item).Type);
		}

		/// <summary>
		/// A faulted keyword task puts the base exception's message in the keyword field. Any other
		/// outcome completes without changes.
		/// </summary>
		private Task OnKeywordsAppliedAsync(Task keywordTask)
		{
			if (keywordTask.IsFaulted)
			{
				ViewModel.iAllanexAllKeywords = keywordTask.Exception.GetBaseException().Message;
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// The results of the same cluster as the shown document are its related documents.
		/// </summary>
		private async Task LoadRelatedDocsAsync(CancellationToken cancellationToken)
		{
			// The shown item is captured so that a later document switch can't change the
			// comparison while the query runs.
			LibTools.ResultItem shown = CurrentResultItem;
			ViewModel.iAllanexIsRetrievingSection2 = true;
			try
			{
				// Items with an empty cluster never count as related, and the shown item is
				// excluded, with at most 10 taken. The token only cancels the task before it
				// starts, and that cancellation is swallowed below.
				List<LibTools.ResultItem> related = await Task.Run(() => SearchResults.ToList().Where(o => o != shown && !string.IsNullOrEmpty(o.cluster) && o.cluster == shown.cluster).Take(10).ToList(), cancellationToken);
				foreach (LibTools.ResultItem item in related)
				{
					ViewModel.iAllanexOwnRelatedDocs.Add(item);
				}
			}
			catch (OperationCanceledException)
			{
			}
			// The retrieving flag is cleared after both completion and cancellation.
			ViewModel.iAllanexIsRetrievingSection2 = false;
		}
	}
}
