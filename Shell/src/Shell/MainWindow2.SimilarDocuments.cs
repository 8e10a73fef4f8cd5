/*
 * Runs the window's similar-document search, the recent-items sync, the delete confirmation, the
 * shared library download button and a password re-prompt. Most of them are explicit async state
 * machine structs that a small starter method fills and hands to an async method builder. Each
 * MoveNext keeps its resume point in State: -1 while running, a non-negative value while suspended
 * on an await, and -2 once finished, with the pending awaiter parked in a field.
 * SyncRecentItemsAsync gathers text from recently opened documents and feeds it to
 * SearchSimilarAsync. SearchSimilarAsync builds a folder list from the checked libraries, runs the
 * search on the thread pool and publishes the results into SearchResults and the view model's
 * result collection under resultItemsLock.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using static Allanex.Client.SelraNix;
using Allanex.Indexing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		/// <summary>
		/// State machine behind SearchSimilarAsync. State -1 runs from the start, 0 waits on the
		/// no-index dialog, 1 waits on decompression, 2 waits on the search task, and -2 marks it
		/// finished. The public fields are the arguments copied in by SearchSimilarAsync.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct SearchSimilarStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public int MaxResults;

			public string LikeText;

			public string LibraryName;

			public string SourcePath;

			public string FallbackPath;

			public string FallbackName;

			public string DocName;

			public MainWindow2 Owner;

			public bool FilterEnabled;

			/// <summary>
			/// Visibility of the web window, saved before the no-index dialog opens and restored
			/// once it closes.
			/// </summary>
			private bool WebWindowWasVisible;

			/// <summary>
			/// True when no LibraryName is given, or when a collected folder belongs to a library
			/// of that name; when false, the search needs DocId's text instead.
			/// </summary>
			private bool FoundMatch;

			public int DocId;

			/// <summary>
			/// Request built on the first pass and reused on every resume; it carries Query,
			/// Folders, MaxResults and LikeText, and after the search Results and Elapsed.
			/// </summary>
			private SearchClosure Request;

			private TaskAwaiter<MessageDialogResult> dialogAwaiter;

			private SearchClosure decompressRequest;

			private TaskAwaiter<string> decompressAwaiter;

			private TaskAwaiter taskAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				// Each suspension writes the same value to both State and this local, so the
				// branches below can test where this call resumes.
				int state = State;
				try
				{
					bool runSearch = false;
					if (state == 0)
					{
						// Resumed after the no-index dialog: the result is read only to surface a
						// failure, then the web window's earlier visibility comes back. runSearch
						// stays false, so the call completes without searching.
						TaskAwaiter<MessageDialogResult> messageAwaiter = dialogAwaiter;
						dialogAwaiter = default(TaskAwaiter<MessageDialogResult>);
						state = (State = -1);
						messageAwaiter.GetResult();
						Owner.ViewModel.IsWebWindowVisible = WebWindowWasVisible;
					}
					else if (state != 2)
					{
						// State 1 means decompression was in flight, so the request set-up below
						// is skipped and control goes straight to reading the decompressed text.
						bool decompress = state == 1;
						if (!decompress)
						{
							Request = new SearchClosure();
							Request.MaxResults = MaxResults;
							Request.LikeText = LikeText;
							FoundMatch = true;
							// A non-blank LibraryName must be matched by a collected library
							// before the search can run directly.
							if (!string.IsNullOrWhiteSpace(LibraryName))
							{
								FoundMatch = false;
							}
							Request.Query = string.Empty;
							string sourceName = string.Empty;
							// Only an exactly empty SourcePath picks the fallback path and
							// name. Null or whitespace leaves Query and sourceName empty.
							if (SourcePath == string.Empty)
							{
								Request.Query = FallbackPath;
								sourceName = FallbackName;
							}
							else if (!string.IsNullOrWhiteSpace(SourcePath))
							{
								Request.Query = SourcePath;
								sourceName = SourcePath;
							}
							// DocName, then the source name, are announced only while
							// Request.LikeText is blank.
							if (DocName != string.Empty && string.IsNullOrWhiteSpace(Request.LikeText))
							{
								Owner.PushQuery(StringDecoder.GetString(-694677238) + DocName + StringDecoder.GetString(-694677185));
							}
							else if (sourceName != string.Empty && string.IsNullOrWhiteSpace(Request.LikeText))
							{
								Owner.PushQuery(StringDecoder.GetString(-694677238) + sourceName + StringDecoder.GetString(-694673710));
							}
							else if (!string.IsNullOrWhiteSpace(Request.LikeText))
							{
								// With a non-blank LikeText, a name containing "..." gives the
								// whole-database text.
								if (sourceName.Contains("..."))
								{
									Owner.PushQuery("Searching the whole database...");
								}
								else
								{
									Owner.PushQuery(StringDecoder.GetString(-694677238) + sourceName + StringDecoder.GetString(-694673779));
								}
							}
							Owner.SearchBox.Text = MainWindow2.LastQuery;
							Request.Folders = new List<string>();
							// With FilterEnabled, checked and enabled libraries supply their
							// folders except one named "Shared with me" and those of type
							// CLOUDUSERS. Without it, the exclusions are one named "Everything"
							// and type OPENAI. In both cases an empty Folder is skipped, and a
							// name equal to LibraryName sets FoundMatch. Example: a checked,
							// enabled "Everything" library with a folder is collected only when
							// FilterEnabled is true.
							if (FilterEnabled)
							{
								using IEnumerator<global::LibraryEntry> checkedLibraries = Owner.ViewModel.Libraries.Where((global::LibraryEntry d) => d.IsChecked && d.Name != "Shared with me" && d.LibType != "CLOUDUSERS" && d.IsEnabled).GetEnumerator();
								while (checkedLibraries.MoveNext())
								{
									global::LibraryEntry library = checkedLibraries.Current;
									if (!string.IsNullOrEmpty(library.Folder))
									{
										Request.Folders.Add(library.Folder);
										if (library.Name == LibraryName)
										{
											FoundMatch = true;
										}
									}
								}
							}
							else
							{
								IEnumerator<global::LibraryEntry> enumerator = Owner.ViewModel.Libraries.GetEnumerator();
								try
								{
									while (enumerator.MoveNext())
									{
										global::LibraryEntry library = enumerator.Current;
										if (library.IsChecked && library.Name != "Everything" && library.LibType != "OPENAI" && library.IsEnabled && !string.IsNullOrEmpty(library.Folder))
										{
											Request.Folders.Add(library.Folder);
											if (library.Name == LibraryName)
											{
												FoundMatch = true;
											}
										}
									}
								}
								finally
								{
									enumerator?.Dispose();
								}
							}
							// An empty folder list ends the call with the dialog and no search,
							// whatever FoundMatch and DocId hold.
							if (Request.Folders.Count <= 0)
							{
								// The web window is hidden while the dialog is up; its prior state
								// is kept so it can be restored afterward.
								WebWindowWasVisible = Owner.ViewModel.IsWebWindowVisible;
								Owner.ViewModel.IsWebWindowVisible = false;
								TaskAwaiter<MessageDialogResult> messageAwaiter = DialogManager.ShowMessageAsync(Owner, "Index not found!", "Please (re)install an index or check Options.").GetAwaiter();
								// If the dialog is still open, state 0 is saved and the call
								// returns; the builder calls MoveNext again once the dialog task
								// completes.
								if (!messageAwaiter.IsCompleted)
								{
									state = (State = 0);
									dialogAwaiter = messageAwaiter;
									Builder.AwaitUnsafeOnCompleted(ref messageAwaiter, ref this);
									return;
								}
								messageAwaiter.GetResult();
								Owner.ViewModel.IsWebWindowVisible = WebWindowWasVisible;
							}
							else if (FoundMatch)
							{
								runSearch = true;
							}
							else if (DocId < 0)
							{
								// No direct match and no document id: the user is told, and the
								// call ends without searching.
								MessageBox.Show(StringDecoder.GetString(-694673501));
							}
							else
							{
								// Otherwise document DocId is decompressed and its text replaces
								// Request.LikeText.
								decompress = true;
							}
						}
						// Example: LibraryName "Reports" with no checked library of that name and
						// DocId 12 skips the direct search, so document 12 is decompressed and its
						// text is searched for. Also reached on resume in state 1.
						if (decompress)
						{
							try
							{
								TaskAwaiter<string> stringAwaiter;
								if (state != 1)
								{
									// Reads the stored encoded text of DocId; a failure here is
									// caught below the same way as a failed decompression.
									byte[] encTextDoc = IndexTools.GetEncTextDoc(DocId);
									// decompressRequest carries Request across the await and is
									// cleared once LikeText is set.
									decompressRequest = Request;
									stringAwaiter = Allanex.Indexing.Index.Provider.DecompressAsync(encTextDoc).GetAwaiter();
									if (!stringAwaiter.IsCompleted)
									{
										state = (State = 1);
										decompressAwaiter = stringAwaiter;
										Builder.AwaitUnsafeOnCompleted(ref stringAwaiter, ref this);
										return;
									}
								}
								else
								{
									stringAwaiter = decompressAwaiter;
									decompressAwaiter = default(TaskAwaiter<string>);
									state = (State = -1);
								}
								// GetResult rethrows a decompression failure into the catch below,
								// which shows a message and leaves runSearch false, so no search
								// starts.
								decompressRequest.LikeText = stringAwaiter.GetResult();
								decompressRequest = null;
								runSearch = true;
							}
							catch (Exception error)
							{
								MessageBox.Show("Error in source document search mode, maybe the document does not exist in our database. Error message: " + error.Message);
							}
						}
					}
					// Entered to start the search, or on resume in state 2 after the thread-pool
					// task finishes.
					if (runSearch || state == 2)
					{
						TaskAwaiter searchAwaiter;
						if (state != 2)
						{
							try
							{
								// A role id of 1 or less in SessionInfo shows an upgrade notice
								// and caps MaxResults at 5, whatever the caller asked. Any
								// exception from this check is ignored, so the search still runs.
								if (SessionInfo.role_allanex_id <= 1)
								{
									Owner.ViewModel.IsInfoLineVisible = true;
									Owner.ViewModel.InfoLineText = "Please upgrade to the latest Allanex version for more advanced features and better-quality answers.";
									Owner.ViewModel.InfoLineUri = "https://vendor-site.example/#prices";
									Owner.ViewModel.InfoLineUriText = "Update your license.";
									Request.MaxResults = 5;
								}
							}
							catch
							{
							}
							// Old results, the selection and the library grouping are cleared and
							// the counts refreshed before the busy state is set, so stale hits are
							// gone while the search runs.
							Owner.SearchResults.Clear();
							MainWindow2.SelectedResult = null;
							Owner.UpdateFilterCounts();
							if (MainWindow2.LibraryView.GroupDescriptions != null)
							{
								MainWindow2.LibraryView.GroupDescriptions.Clear();
							}
							Request.Results = new List<LibTools.ResultItem>();
							Owner.SetBusy(busy: true);
							Owner.IsSearching = true;
							Request.Elapsed = 0L;
							// The search runs on the thread pool. RunSearch fills Results and
							// leaves elapsed milliseconds in Elapsed, which is reset to 0 first.
							searchAwaiter = Task.Run(new Action(Request.RunSearch)).GetAwaiter();
							if (!searchAwaiter.IsCompleted)
							{
								state = (State = 2);
								taskAwaiter = searchAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref searchAwaiter, ref this);
								return;
							}
						}
						else
						{
							searchAwaiter = taskAwaiter;
							taskAwaiter = default(TaskAwaiter);
							state = (State = -1);
						}
						try
						{
							// Rethrows any RunSearch exception. The finally below still clears the
							// busy state, and the exception then faults the task through
							// SetException.
							searchAwaiter.GetResult();
							string timing = string.Empty;
							// Timing shows only when Elapsed is above zero. With 37 results and Elapsed
							// 120 the text reads "37 matching sections found in 120 ms"; with Elapsed 0
							// the suffix is omitted.
							if (Request.Elapsed > 0)
							{
								timing = " in " + Request.Elapsed + " ms";
							}
							Owner.ViewModel.StatusInfo = Request.Results.Count + " matching sections found" + timing;
							// Results go to both SearchResults and the view model's
							// Resultitemscol. Resultitemscol is replaced under resultItemsLock,
							// the same lock SyncRecentItemsAsync takes when it removes items.
							Owner.SearchResults.AddRange(Request.Results);
							object resultsLock = Owner.ViewModel.resultItemsLock;
							bool lockTaken = false;
							try
							{
								Monitor.Enter(resultsLock, ref lockTaken);
								Owner.ViewModel.Resultitemscol.ClearItems();
								Owner.ViewModel.Resultitemscol.AddRange(Request.Results);
							}
							finally
							{
								// The lock is released only if Enter actually took it.
								if (state < 0 && lockTaken)
								{
									Monitor.Exit(resultsLock);
								}
							}
						}
						finally
						{
							// Also when RunSearch throws, busy and IsSearching are reset here.
							Owner.SetBusy(busy: false);
							Owner.UpdateFilterCounts();
							Owner.IsSearching = false;
						}
					}
				}
				catch (Exception exception)
				{
					// Any exception not handled above faults the returned Task.
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// State machine behind OnSearchBoxKeyDown. On Return it closes the details side panel if
		/// shown, then awaits SearchAsync(false), resuming in state 0 if that task had not
		/// finished.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct HandleEnterKeyState : IAsyncStateMachine
		{
			public int State;

			/// <summary>
			/// Void builder: an exception from SearchAsync is raised on the captured
			/// synchronization context, not returned to a caller.
			/// </summary>
			public AsyncVoidMethodBuilder Builder;

			public KeyEventArgs Args;

			public MainWindow2 Owner;

			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter taskAwaiter;
					if (state != 0)
					{
						// Keys other than Return end the handler at once without searching.
						if (Args.Key != Key.Return)
						{
							State = -2;
							Builder.SetResult();
							return;
						}
						if (Owner.IsDetailsShown)
						{
							Owner.HideSidePanel();
						}
						taskAwaiter = Owner.SearchAsync(false).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							state = (State = 0);
							awaiter = taskAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
							return;
						}
					}
					else
					{
						taskAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						state = (State = -1);
					}
					taskAwaiter.GetResult();
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// State machine behind SyncRecentItemsAsync. State 0 waits on the progress dialog, 1 on
		/// parsing one file, 2 on the similar search, 3 on the one-second delay, 4 on closing after
		/// the delay, and 5 on closing after the search.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct SyncRecentItemsStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public MainWindow2 Owner;

			/// <summary>
			/// Files accepted so far; compared with maxFiles to stop the loop and with 3 to relax
			/// the age rule.
			/// </summary>
			private int addedCount;

			private int maxFiles;

			private ProgressDialogController progress;

			/// <summary>
			/// Extractor for the file being parsed, kept in a field so its ParsedText can be read
			/// after the await; set to null once read.
			/// </summary>
			private ContentExtractor currentItem;

			/// <summary>
			/// Parsed text of all accepted files joined together, used as the LikeText of the
			/// similar search.
			/// </summary>
			private string reportText;

			private TaskAwaiter<ProgressDialogController> progressAwaiter;

			/// <summary>
			/// Kept across parse awaits so the loop resumes at the next recent entry instead of
			/// starting over.
			/// </summary>
			private IEnumerator<FileInfo> fileEnumerator;

			private TaskAwaiter waiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter awaiter;
					// States -1 and 0 open the progress dialog and prepare the file list; later
					// states skip this set-up.
					if (state < 1)
					{
						TaskAwaiter<ProgressDialogController> dialogAwaiter;
						if (state != 0)
						{
							if (Owner.IsDetailsShown)
							{
								Owner.HideSidePanel();
							}
							dialogAwaiter = DialogManager.ShowProgressAsync(Owner, "Synchronising Recent Items...", "Searching for document files...", false, null).GetAwaiter();
							if (!dialogAwaiter.IsCompleted)
							{
								state = (State = 0);
								progressAwaiter = dialogAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref dialogAwaiter, ref this);
								return;
							}
						}
						else
						{
							dialogAwaiter = progressAwaiter;
							progressAwaiter = default(TaskAwaiter<ProgressDialogController>);
							state = (State = -1);
						}
						progress = dialogAwaiter.GetResult();
						progress.SetIndeterminate();
						// RecentFiles is rebuilt from scratch; at the end it decides which results
						// are dropped.
						Owner.RecentFiles.Clear();
						DirectoryInfo recentFolder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Recent));
						// Entries in the user's Recent folder, most recently accessed first, so
						// the newest documents are taken first.
						IOrderedEnumerable<FileInfo> recentEntries = from x in recentFolder.GetFiles("*.*")
							orderby x.LastAccessTime descending
							select x;
						int recentCount = recentEntries.Count();
						// At most 8 files: 20 recent entries give 8, and 3 entries give 3. Skipped
						// entries still count in recentCount, so fewer than maxFiles may be added.
						maxFiles = Math.Min(recentCount, 8);
						addedCount = 0;
						reportText = string.Empty;
						fileEnumerator = recentEntries.GetEnumerator();
					}
					bool closeAfterDelay = false;
					if (state < 2)
					{
						bool loopEnded = false;
						try
						{
							bool resumed = state == 1;
							// resumed is true only on the pass that re-enters after a parse await;
							// that pass takes the saved awaiter instead of moving to the next
							// entry.
							while (resumed || fileEnumerator.MoveNext())
							{
								if (resumed)
								{
									resumed = false;
									awaiter = waiter;
									waiter = default(TaskAwaiter);
									state = (State = -1);
								}
								else
								{
									FileInfo current = fileEnumerator.Current;
									// Each Recent entry is read as a shortcut and its target path
									// is used; a blank target, or one with invalid path
									// characters, is skipped.
									string targetPath = Owner.ReadShortcutTarget(current.FullName);
									if (string.IsNullOrWhiteSpace(targetPath) || targetPath.IndexOfAny(Path.GetInvalidPathChars()) != -1)
									{
										continue;
									}
									FileInfoContext fileInfo = new FileInfoContext();
									fileInfo.TargetFile = new FileInfo(targetPath);
									// The limit is checked only after a usable target is found, so
									// the loop stops at the first such entry once maxFiles files
									// have been added.
									if (addedCount == maxFiles)
									{
										break;
									}
									// Built with the count from before this file is added, so the
									// first accepted file's message carries 0 and maxFiles.
									string message = StringDecoder.GetString(-694674025) + addedCount + StringDecoder.GetString(-694674045) + maxFiles + Environment.NewLine;
									// The target must exist, and its lowercased extension must
									// match SupportedExtensions.
									if (!System.IO.File.Exists(targetPath) || !MainWindow2.SupportedExtensions.IsMatch(fileInfo.TargetFile.Extension.ToLowerInvariant()))
									{
										continue;
									}
									currentItem = new ContentExtractor();
									currentItem.Item = fileInfo;
									// Once more than 3 files are added, a target not written in
									// the last 7 days is skipped. Example: with addedCount 2 a
									// file last written 30 days ago is taken; with addedCount 4 it
									// is skipped, while one written yesterday is still taken.
									if (!(currentItem.Item.TargetFile.LastWriteTime >= DateTime.Now.AddDays(-7.0)) && addedCount > 3)
									{
										continue;
									}
									addedCount++;
									progress.SetMessage(message);
									Owner.RecentFiles.Add(currentItem.Item.TargetFile);
									currentItem.ParsedText = string.Empty;
									// Parsing runs on the thread pool. ParsedText is reset first,
									// so a parse that sets nothing adds nothing to reportText.
									awaiter = Task.Run(new Action(currentItem.ParseContent)).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = (State = 1);
										waiter = awaiter;
										Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
								}
								awaiter.GetResult();
								if (!string.IsNullOrWhiteSpace(currentItem.ParsedText))
								{
									reportText += currentItem.ParsedText;
								}
								currentItem = null;
							}
							loopEnded = true;
						}
						finally
						{
							// The enumerator is disposed only when the loop ends or throws. While
							// suspended on a parse (state is 1) it must stay alive so the resumed
							// call continues from the same file.
							if (state < 0)
							{
								fileEnumerator?.Dispose();
								// A failed extraction or parse never reaches the close below, so
								// the progress dialog is closed here.
								if (!loopEnded)
								{
									progress.CloseAsync();
								}
							}
						}
						fileEnumerator = null;
						progress.SetMessage(StringDecoder.GetString(-694674034) + Environment.NewLine);
						if (!string.IsNullOrWhiteSpace(reportText))
						{
							// With empty fallbackPath and sourcePath, SearchSimilarAsync uses an
							// empty Query and source name. Because LikeText is non-blank and the
							// empty name has no "...", it pushes its third status text. An empty
							// libraryName leaves FoundMatch true, so docId -1 is never reached,
							// and filterEnabled true applies the "Shared with me" and CLOUDUSERS
							// exclusions.
							awaiter = Owner.SearchSimilarAsync(string.Empty, string.Empty, string.Empty, StringDecoder.GetString(-694674093), reportText, true, 50, string.Empty, -1).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = (State = 2);
								waiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
						}
						else
						{
							progress.SetMessage(StringDecoder.GetString(-694674112));
							// With nothing to search, the last message stays up for one second
							// before the dialog closes.
							awaiter = Task.Delay(1000).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = (State = 3);
								waiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
							closeAfterDelay = true;
						}
					}
					else if (state == 2 || state == 3)
					{
						closeAfterDelay = state == 3;
						awaiter = waiter;
						waiter = default(TaskAwaiter);
						state = (State = -1);
						awaiter.GetResult();
					}
					// closeAfterDelay is set only on the path with no parsed text. The search path
					// closes in the other branch, which also prunes results.
					if (closeAfterDelay || state == 4)
					{
						// Closes the dialog after the one-second delay; state 4 resumes here when
						// the close was still pending.
						if (state != 4)
						{
							awaiter = progress.CloseAsync().GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = (State = 4);
								waiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = waiter;
							waiter = default(TaskAwaiter);
							state = (State = -1);
						}
						awaiter.GetResult();
					}
					else
					{
						// Search path: the dialog is closed, then every result whose path matches
						// a synced file is removed, so the synced files themselves are not listed
						// as matches. Both paths are compared after ToLowerInvariant.
						if (state != 5)
						{
							awaiter = progress.CloseAsync().GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = (State = 5);
								waiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = waiter;
							waiter = default(TaskAwaiter);
							state = (State = -1);
						}
						awaiter.GetResult();
						using (List<FileInfo>.Enumerator recentFiles = Owner.RecentFiles.GetEnumerator())
						{
							while (recentFiles.MoveNext())
							{
								FileInfo recentFile = recentFiles.Current;
								// Walks backward so RemoveAt does not shift the indices still to
								// be checked; each removal takes resultItemsLock.
								for (int resultIndex = Owner.ViewModel.Resultitemscol.Count - 1; resultIndex >= 0; resultIndex--)
								{
									if (Owner.ViewModel.Resultitemscol[resultIndex].path.ToLowerInvariant() == recentFile.FullName.ToLowerInvariant())
									{
										object resultsLock = Owner.ViewModel.resultItemsLock;
										bool lockTaken = false;
										try
										{
											Monitor.Enter(resultsLock, ref lockTaken);
											Owner.ViewModel.Resultitemscol.RemoveAt(resultIndex);
										}
										finally
										{
											if (state < 0 && lockTaken)
											{
												Monitor.Exit(resultsLock);
											}
										}
									}
								}
							}
						}
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// State machine behind ConfirmDeleteSelectionAsync. It shows a Yes/Cancel dialog and
		/// deletes the selected results only on the affirmative answer; any other result does
		/// nothing.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct ConfirmDeleteStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public MainWindow2 Owner;

			private TaskAwaiter<MessageDialogResult> awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter<MessageDialogResult> messageAwaiter;
					if (state != 0)
					{
						MetroDialogSettings settings = new MetroDialogSettings
						{
							AffirmativeButtonText = "Yes, delete",
							NegativeButtonText = "Cancel",
							AnimateShow = true,
							AnimateHide = true,
							ColorScheme = MetroDialogColorScheme.Accented
						};
						// The dialog is shown on Application.Current.MainWindow, cast to
						// MetroWindow, rather than on Owner.
						MetroWindow current = (MetroWindow)Application.Current.MainWindow;
						messageAwaiter = DialogManager.ShowMessageAsync(current, "Confirm Deletion", "Selected file(s) or folders will be deleted and will be removed from your search queries as well as from the search index:" + Environment.NewLine + Environment.NewLine + " Are you sure you want to continue removing them?", MessageDialogStyle.AffirmativeAndNegative, settings).GetAwaiter();
						if (!messageAwaiter.IsCompleted)
						{
							state = (State = 0);
							awaiter = messageAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref messageAwaiter, ref this);
							return;
						}
					}
					else
					{
						messageAwaiter = awaiter;
						awaiter = default(TaskAwaiter<MessageDialogResult>);
						state = (State = -1);
					}
					if (messageAwaiter.GetResult() == MessageDialogResult.Affirmative)
					{
						Owner.DeleteSelectedFiles(null, null);
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Holds the folders and filter options for one SearchMLT2 call, and receives its result
		/// list and elapsed time.
		/// </summary>
		private sealed class SearchOptions
		{
			public List<LibTools.ResultItem> Results;

			public List<string> Folders;

			public long Elapsed;

			public LibrarySearchFilter Options;

			internal void Execute()
			{
				// Elapsed is passed by reference so the call can update it. Results is replaced
				// on every call.
				Results = LibTools.SearchMLT2(string.Empty, Folders, 20, ref Elapsed, Options.Label, Options.IncludeDisabled, Options.RequireEnabled, Options.Limit);
			}
		}

		/// <summary>
		/// State machine behind OnSharedLibraryDownloadClick; state 0 waits on the download.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct DownloadSharedLibraryStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			public RoutedEventArgs Args;

			public MainWindow2 Owner;

			private TaskAwaiter<bool> awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter<bool> downloadAwaiter;
					if (state != 0)
					{
						// Climbs the visual tree from the clicked element to its ListBoxItem; a
						// click outside any item ends the handler with nothing downloaded.
						DependencyObject element = (DependencyObject)Args.OriginalSource;
						while (element != null && !(element is ListBoxItem))
						{
							element = VisualTreeHelper.GetParent(element);
						}
						if (element == null)
						{
							State = -2;
							Builder.SetResult();
							return;
						}
						// The item's Content must be a sharedlibinfoR; its LibName and
						// _contactname are passed on for the download.
						sharedlibinfoR sharedLib = (sharedlibinfoR)((ListBoxItem)element).Content;
						// Stays true for the whole download. If DownloadSharedLibraryAsync throws, it is not
						// reset.
						Owner.IsDownloadingSharedLibrary = true;
						downloadAwaiter = Owner.DownloadSharedLibraryAsync(sharedLib.LibName, sharedLib._contactname).GetAwaiter();
						if (!downloadAwaiter.IsCompleted)
						{
							state = (State = 0);
							awaiter = downloadAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref downloadAwaiter, ref this);
							return;
						}
					}
					else
					{
						downloadAwaiter = awaiter;
						awaiter = default(TaskAwaiter<bool>);
						state = (State = -1);
					}
					// The download result is discarded.
					downloadAwaiter.GetResult();
					Owner.IsDownloadingSharedLibrary = false;
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		private sealed partial class PasswordRetryPrompt
		{
			public string Password;

			/// <summary>
			/// Through its Context, FirstPrompt supplies the window that hosts the retry dialog.
			/// </summary>
			public PasswordPrompt FirstPrompt;

			/// <summary>
			/// Starts LoginStateMachine with this object as its context; the returned Task
			/// completes once Password has been set.
			/// </summary>
			[AsyncStateMachine(typeof(LoginStateMachine))]
			internal Task RunAsync()
			{
				LoginStateMachine stateMachine = default(LoginStateMachine);
				stateMachine.Context = this;
				stateMachine.Builder = AsyncTaskMethodBuilder.Create();
				stateMachine.State = -1;
				stateMachine.Builder.Start(ref stateMachine);
				return stateMachine.Builder.Task;
			}
		}

		/// <summary>
		/// State machine behind PasswordRetryPrompt.RunAsync; it tests State directly rather than
		/// through a local copy.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct LoginStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public PasswordRetryPrompt Context;

			private TaskAwaiter<LoginDialogData> awaiter;

			/// <summary>
			/// Asks again for the archive password. The answer is left in Context.Password; a
			/// cancelled dialog leaves it empty.
			/// </summary>
			void IAsyncStateMachine.MoveNext()
			{
				try
				{
					TaskAwaiter<LoginDialogData> loginAwaiter;
					if (State != 0)
					{
						// The dialog hides the username field and allows the password to be
						// previewed.
						loginAwaiter = DialogManager.ShowLoginAsync((MetroWindow)Context.FirstPrompt.Context.OwnerWindow, StringDecoder.GetString(-694679667), StringDecoder.GetString(-694679633), new LoginDialogSettings
						{
							ColorScheme = MetroDialogColorScheme.Accented,
							AffirmativeButtonText = StringDecoder.GetString(-694679729),
							ShouldHideUsername = true,
							EnablePasswordPreview = true
						}).GetAwaiter();
						if (!loginAwaiter.IsCompleted)
						{
							State = 0;
							awaiter = loginAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref loginAwaiter, ref this);
							return;
						}
					}
					else
					{
						loginAwaiter = awaiter;
						awaiter = default(TaskAwaiter<LoginDialogData>);
						State = -1;
					}
					LoginDialogData loginDialogData = loginAwaiter.GetResult();
					Context.Password = (loginDialogData == null) ? string.Empty : loginDialogData.Password;
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// A search for documents like a document or a text (see SearchSimilarStateMachine).
		/// </summary>
		[AsyncStateMachine(typeof(SearchSimilarStateMachine))]
		private Task SearchSimilarAsync(string fallbackPath, string fallbackName, string sourcePath, string docName, string likeText, bool filterEnabled, int maxResults, string libraryName, int docId)
		{
			// Copies every argument into the struct. Start then runs MoveNext on the caller's
			// thread until the first unfinished await, and the returned Task completes when
			// MoveNext calls SetResult or SetException.
			SearchSimilarStateMachine stateMachine = default(SearchSimilarStateMachine);
			stateMachine.Owner = this;
			stateMachine.FallbackPath = fallbackPath;
			stateMachine.FallbackName = fallbackName;
			stateMachine.SourcePath = sourcePath;
			stateMachine.DocName = docName;
			stateMachine.LikeText = likeText;
			stateMachine.FilterEnabled = filterEnabled;
			stateMachine.MaxResults = maxResults;
			stateMachine.LibraryName = libraryName;
			stateMachine.DocId = docId;
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Search box key handler; it returns once the state machine reaches its first pending
		/// await, and the search continues from there.
		/// </summary>
		[AsyncStateMachine(typeof(HandleEnterKeyState))]
		private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
		{
			HandleEnterKeyState stateMachine = default(HandleEnterKeyState);
			stateMachine.Owner = this;
			stateMachine.Args = e;
			stateMachine.Builder = AsyncVoidMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
		}

		/// <summary>
		/// Starts SyncRecentItemsStateMachine and returns its Task.
		/// </summary>
		[AsyncStateMachine(typeof(SyncRecentItemsStateMachine))]
		private Task SyncRecentItemsAsync()
		{
			SyncRecentItemsStateMachine stateMachine = default(SyncRecentItemsStateMachine);
			stateMachine.Owner = this;
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Click handler that awaits SyncRecentItemsAsync; as an async void method, a failure is
		/// raised on the UI context.
		/// </summary>
		private async void OnSyncRecentItemsClick(object sender, RoutedEventArgs e)
		{
			await SyncRecentItemsAsync();
		}

		/// <summary>
		/// Starts ConfirmDeleteStateMachine and returns its Task, which ends after the dialog and
		/// any deletion.
		/// </summary>
		[AsyncStateMachine(typeof(ConfirmDeleteStateMachine))]
		private Task ConfirmDeleteSelectionAsync()
		{
			ConfirmDeleteStateMachine stateMachine = default(ConfirmDeleteStateMachine);
			stateMachine.Owner = this;
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		private async void OnDeleteSelectionClick(object sender, RoutedEventArgs e)
		{
			await ConfirmDeleteSelectionAsync();
		}

		/// <summary>
		/// Deletes the selected files and leaves them out of the results and the index.
		/// </summary>
		private void DeleteSelectedFiles(object sender, RoutedEventArgs e)
		{
			// The selection is copied to a list first, so the loop walks a fixed snapshot. A file
			// that is already missing is still excluded from the index; a failed delete shows the
			// error and leaves that item in the index.
			foreach (LibTools.ResultItem item in ResultsList.SelectedItems.Cast<LibTools.ResultItem>().ToList())
			{
				try
				{
					if (File.Exists(item.path))
					{
						File.Delete(item.path);
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
					continue;
				}
				ExcludeResultItemFromIndex(item);
			}
		}

		/// <summary>
		/// Click handler for a shared library's download button; see
		/// DownloadSharedLibraryStateMachine.
		/// </summary>
		[AsyncStateMachine(typeof(DownloadSharedLibraryStateMachine))]
		private void OnSharedLibraryDownloadClick(object sender, RoutedEventArgs e)
		{
			DownloadSharedLibraryStateMachine stateMachine = default(DownloadSharedLibraryStateMachine);
			stateMachine.Owner = this;
			stateMachine.Args = e;
			stateMachine.Builder = AsyncVoidMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
		}
	}
}
