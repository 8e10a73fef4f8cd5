/*
 * Handles the selection of a search result and the start of the main window. On a new selection,
 * the handler works out the provider from the item's path, cancels the previous preview, and
 * starts a PreviewLoader task for the document text. It then picks a thumbnail source by provider.
 * On load, the window starts its indexing and pedia work and then runs a fixed sequence of
 * one-time startup prompts. Most async handlers here are explicit IAsyncStateMachine structs: the
 * entry method sets State to -1 and starts the builder, and MoveNext resumes from the stored
 * awaiter by the State number. previewCancellation is shared by the selection handler, the loader
 * and LoadDocumentContent, so text from a replaced selection is dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Nito.AsyncEx;
using Allanex.Client;
using Allanex.Client.Properties;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		private sealed class LibrarySearchFilter
		{
			public string LibraryType;

			public string Label;

			public bool IncludeDisabled;

			public bool RequireEnabled;

			public int Limit;

			public Func<global::LibraryEntry, bool> Predicate;

			/// <summary>
			/// True only for an enabled entry whose LibType equals LibraryType, whose Name differs
			/// from one fixed string, and whose LibType differs from another fixed string.
			/// </summary>
			internal bool Matches(global::LibraryEntry entry)
			{
				return entry.LibType == LibraryType && entry.Name != StringDecoder.GetString(-694650563) && entry.LibType != StringDecoder.GetString(-694656136) && entry.IsEnabled;
			}
		}

		private partial struct ResultSelectionStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// State 0 means a resume after the decompression await, so the selection work is
			/// skipped and the awaiter is finished. Any other state runs the selection from the
			/// start. The run ends with State -2 and the builder completed or faulted.
			/// </summary>
			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					bool resumed = state == 0;
					bool showPreview = resumed;
					if (!resumed)
					{
						PreviewSelection selection = new PreviewSelection();
						selection.Host = Owner;
						// With nothing selected, showPreview stays false and the method completes
						// without touching the preview or the thumbnail.
						if (Owner.ResultsList.SelectedItems.Count > 0)
						{
							selection.Item = (Owner.ResultsList.SelectedItems[0] as LibTools.ResultItem);
							string itemPath = selection.Item.path;
							// The Lucene document id lets the loader read the text from the index
							// when no compressed copy is used.
							selection.Index = selection.Item.LuceneDocID;
							bool grouped = false;
							if (LibraryView.GroupDescriptions != null)
							{
								grouped = LibraryView.GroupDescriptions.Contains(groupByLibrary);
							}
							// The script call into the info browser runs only when the web window
							// is visible, the skip flag is clear, and the view is grouped by
							// library. Any script failure is swallowed.
							if ((Owner.ViewModel.IsWebWindowVisible && !Owner.skipSelectionSync) & grouped)
							{
								try
								{
									string cluster = selection.Item.cluster;
									object[] scriptArgs = new object[]
									{
										cluster
									};
									Owner.infoBrowser.InvokeScript(StringDecoder.GetString(-694632016), scriptArgs);
								}
								catch
								{
								}
							}
							// The same string decides the last thumbnail branch below, so a path
							// the pattern does not match is handled as this default provider.
							providerName = StringDecoder.GetString(-694654340);
							// Groups[1] is empty when the pattern does not match. In that case
							// providerName keeps the default set just above.
							string matchedProvider = Regex.Match(itemPath, StringDecoder.GetString(-694674608)).Groups[1].Value;
							if (!string.IsNullOrEmpty(matchedProvider) && matchedProvider != string.Empty)
							{
								providerName = matchedProvider;
							}
							// A loader is built only on tab 0. On other tabs the view switches to
							// tab 0 and shows the preview panel, unless the skip flag is set or
							// tab 1 is showing. The skip flag is consumed either way.
							if (Owner.ViewModel.VisibleTabIndex == 0)
							{
								loader = new PreviewLoader();
								loader.Selection = selection;
								loader.Recursive = false;
								loader.IncludeHidden = true;
								// Cancelling the old source makes LoadDocumentContent drop any
								// text a previous loader still delivers.
								Owner.previewCancellation?.Cancel();
								Owner.previewCancellation = new CancellationTokenSource();
								loader.Content = string.Empty;
								showPreview = true;
							}
							else
							{
								if (!Owner.skipSelectionSync && Owner.ViewModel.VisibleTabIndex != 1)
								{
									Owner.ViewModel.VisibleTabIndex = 0;
									Owner.previewPanel.Visibility = Visibility.Visible;
								}
								Owner.skipSelectionSync = false;
							}
						}
					}
					if (showPreview)
					{
						// Without UseCompressedContent this block is skipped, so Index keeps the
						// document id and PreviewLoader.Start reads the text from the index
						// instead.
						if (resumed || AppFlags.UseCompressedContent)
						{
							try
							{
								TaskAwaiter<string> awaiter;
								if (state != 0)
								{
									byte[] compressed = loader.Selection.Item.enc;
									activeLoader = loader;
									awaiter = Allanex.Indexing.Index.Provider.DecompressAsync(compressed).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										// Suspends: the awaiter is kept in a field and the builder
										// calls MoveNext again with State 0 when decompression
										// finishes.
										State = 0;
										stringAwaiter = awaiter;
										Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, ResultSelectionStateMachine>(ref awaiter, ref this);
										return;
									}
								}
								else
								{
									// Resume path: the stored awaiter is taken and cleared, and
									// State returns to -1 (running) before its result is read.
									awaiter = stringAwaiter;
									stringAwaiter = default(TaskAwaiter<string>);
									state = -1;
									State = -1;
								}
								string content = awaiter.GetResult();
								// activeLoader is a field, so it survives the suspension at the
								// await. The decompressed text lands on the loader that was
								// captured before suspending.
								activeLoader.Content = content;
								activeLoader = null;
							}
							catch (Exception)
							{
							}
							// These settings are applied even when decompression threw and Content
							// stayed empty.
							loader.Recursive = true;
							loader.IncludeHidden = false;
							// An Index of -1 tells Start to show Content rather than fetch the
							// text again.
							loader.Selection.Index = -1;
						}
						// The loader runs on its own task with the current token, so this handler
						// does not wait for the text.
						Task task = new Task(loader.Start, Owner.previewCancellation.Token);
						task.Start();
						// The old picture is cleared first, so a provider that gets no thumbnail shows
						// none rather than the previous one.
						Owner.ViewModel.ThumbURL = null;
						string documentPath = loader.Selection.Item.path;
						// One provider gets a URL thumbnail only for paths containing either of
						// two markers. Four providers get a cloud thumbnail by FileId. The default
						// provider gets a shell thumbnail when the item's Type contains a marker.
						// Any other provider gets none.
						if (providerName == StringDecoder.GetString(-694669208))
						{
							if (documentPath.Contains(StringDecoder.GetString(-694669071)) || documentPath.Contains(StringDecoder.GetString(-694632028)))
							{
								// 400 is the width passed to GetThumbnailFromURL. The image comes
								// later through the NotifyTaskCompletion wrapper.
								Owner.ViewModel.ThumbURL = NotifyTaskCompletion.Create<BitmapImage>(Owner.GetThumbnailFromURL(documentPath, 400));
							}
						}
						else if (providerName == StringDecoder.GetString(-694654109) || providerName == StringDecoder.GetString(-694654190) || providerName == StringDecoder.GetString(-694654203) || providerName == StringDecoder.GetString(-694654131))
						{
							Owner.ViewModel.ThumbURL = NotifyTaskCompletion.Create<BitmapImage>(Owner.GetFileThumbnailAsync(documentPath, loader.Selection.Item.FileId, false));
						}
						else if (providerName == StringDecoder.GetString(-694654340))
						{
							if (loader.Selection.Item.Type.ToLowerInvariant().Contains(StringDecoder.GetString(-694632110)))
							{
								Owner.ViewModel.ThumbURL = NotifyTaskCompletion.Create<BitmapImage>(Owner.GetShellThumbnailAsync(documentPath));
							}
						}
						else
						{
							// Dropping the field does not stop the task already started, which
							// holds its own reference to the loader.
							loader = null;
							Owner.skipSelectionSync = false;
						}
					}
				}
				catch (Exception exception)
				{
					// For an async void builder, a fault here is raised on the captured
					// synchronization context rather than returned to a caller.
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

		[StructLayout(LayoutKind.Auto)]
		private struct ShowAboutStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			private TaskAwaiter awaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter current;
					if (state != 0)
					{
						if (LicenseCheck.IsLicensed())
						{
							current = AppHelpers.NoOpAsync().GetAwaiter();
							if (!current.IsCompleted)
							{
								State = 0;
								awaiter = current;
								Builder.AwaitUnsafeOnCompleted<TaskAwaiter, ShowAboutStateMachine>(ref current, ref this);
								return;
							}
							current.GetResult();
						}
					}
					else
					{
						current = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
						current.GetResult();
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

		[StructLayout(LayoutKind.Auto)]
		private struct UpdateDialogState : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public MainWindow2 Owner;

			private TaskAwaiter<string> pathAwaiter;

			private TaskAwaiter<MessageDialogResult> dialogAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter<MessageDialogResult> dialog;
					// State 1 skips the trial request and the dialog setup, going straight to
					// reading the dialog result.
					if (state != 1)
					{
						TaskAwaiter<string> input;
						if (state != 0)
						{
							input = Owner.RequestTrialAsync(StringDecoder.GetString(-694649586), StringDecoder.GetString(-694650150)).GetAwaiter();
							if (!input.IsCompleted)
							{
								State = 0;
								pathAwaiter = input;
								Builder.AwaitUnsafeOnCompleted<TaskAwaiter<string>, UpdateDialogState>(ref input, ref this);
								return;
							}
						}
						else
						{
							input = pathAwaiter;
							pathAwaiter = default(TaskAwaiter<string>);
							State = -1;
						}
						// The string result is discarded, but GetResult still rethrows a failed
						// request, which faults the Task before any dialog shows.
						input.GetResult();
						MetroDialogSettings settings = new MetroDialogSettings
						{
							AffirmativeButtonText = StringDecoder.GetString(-694650304),
							AnimateShow = true,
							AnimateHide = true,
							NegativeButtonText = StringDecoder.GetString(-694650244),
							ColorScheme = MetroDialogColorScheme.Accented
						};
						dialog = DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, StringDecoder.GetString(-694650345), StringDecoder.GetString(-694650310), MessageDialogStyle.AffirmativeAndNegative, settings).GetAwaiter();
						if (!dialog.IsCompleted)
						{
							State = 1;
							dialogAwaiter = dialog;
							Builder.AwaitUnsafeOnCompleted<TaskAwaiter<MessageDialogResult>, UpdateDialogState>(ref dialog, ref this);
							return;
						}
					}
					else
					{
						dialog = dialogAwaiter;
						dialogAwaiter = default(TaskAwaiter<MessageDialogResult>);
						State = -1;
					}
					MessageDialogResult result = dialog.GetResult();
					// Only the affirmative button starts the process; the negative button or a
					// closed dialog does nothing.
					if (result == MessageDialogResult.Affirmative)
					{
						Process.Start(StringDecoder.GetString(-694650048));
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

		[StructLayout(LayoutKind.Auto)]
		private struct JoinSharedLibraryStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			public RoutedEventArgs Args;

			public MainWindow2 Owner;

			private TaskAwaiter<bool> joinAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int state = State;
				try
				{
					TaskAwaiter<bool> awaiter;
					if (state != 0)
					{
						DependencyObject element = (DependencyObject)Args.OriginalSource;
						// Climbs the visual tree from the clicked element, such as a text block
						// inside the item, up to its ListBoxItem. A click outside any item reaches
						// null and does nothing.
						while (element != null && !(element is ListBoxItem))
						{
							element = VisualTreeHelper.GetParent(element);
						}
						if (element != null)
						{
							// The item's Content must be a sharedlibinfoR; any other type throws
							// here and faults the handler.
							sharedlibinfoR library = (sharedlibinfoR)((ListBoxItem)element).Content;
							awaiter = Owner.AddSharedLibraryAsync(library).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 0;
								joinAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted<TaskAwaiter<bool>, JoinSharedLibraryStateMachine>(ref awaiter, ref this);
								return;
							}
							// The bool result is read and discarded; only an exception from the
							// add has an effect.
							awaiter.GetResult();
						}
					}
					else
					{
						awaiter = joinAwaiter;
						joinAwaiter = default(TaskAwaiter<bool>);
						State = -1;
						awaiter.GetResult();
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
		/// Shows a password-only login dialog over the context's owner window and keeps the entered
		/// password.
		/// </summary>
		private sealed class PasswordPrompt
		{
			public string Password;

			public LibDownloadContext Context;

			internal async Task PromptPasswordAsync()
			{
				LoginDialogData loginDialogData = await DialogManager.ShowLoginAsync((MetroWindow)Context.OwnerWindow, StringDecoder.GetString(-694679667), StringDecoder.GetString(-694679633), new LoginDialogSettings
				{
					ColorScheme = MetroDialogColorScheme.Accented,
					AffirmativeButtonText = StringDecoder.GetString(-694679729),
					ShouldHideUsername = true,
					EnablePasswordPreview = true
				});
				// A cancelled dialog gives null data, which is stored as an empty password rather
				// than null.
				if (loginDialogData == null)
				{
					Password = string.Empty;
				}
				else
				{
					Password = loginDialogData.Password;
				}
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct ThumbnailBuilder : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder<BitmapImage> Builder;

			public MainWindow2 Owner;

			public string Path;

			void IAsyncStateMachine.MoveNext()
			{
				BitmapImage result;
				try
				{
					BitmapImage image;
					if (Owner.cachedURLthumbnails.TryGetValue(Path, out image))
					{
						result = image;
					}
					else
					{
						// The shell thumbnail is requested at 256 by 256 pixels and decoded at a
						// width of 256.
						Bitmap bitmap = WindowsThumbnailProvider.GetThumbnail(Path, 256, 256, ThumbnailOptions.None);
						image = new BitmapImage();
						using (MemoryStream stream = new MemoryStream())
						{
							bitmap.Save(stream, ImageFormat.Png);
							// Rewinds the stream after writing, so the decoder reads the PNG from
							// its first byte.
							stream.Position = 0L;
							image.BeginInit();
							image.DecodePixelWidth = 256;
							// OnLoad reads every pixel during EndInit, so the image stays valid
							// after the using block disposes the stream.
							image.CacheOption = BitmapCacheOption.OnLoad;
							image.StreamSource = stream;
							image.EndInit();
							// Freezing makes the image read-only and usable from threads other
							// than the one that built it.
							image.Freeze();
						}
						bitmap.Dispose();
						// If the same path was cached meanwhile, TryAdd keeps the stored image,
						// and this call still returns its own copy.
						Owner.cachedURLthumbnails.TryAdd(Path, image);
						result = image;
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult(result);
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		private sealed class ResultItemContext
		{
			public LibTools.ResultItem Item;

			public MainWindow2 Window;
		}

		private sealed class KeywordUpdateClosure
		{
			public string DocumentText;

			public ResultItemContext Context;

			/// <summary>
			/// Without metadata, keywords are computed from DocumentText and the update button is
			/// hidden. With metadata, the stored keywords are shown with the update button.
			/// </summary>
			internal void ApplyKeywords()
			{
				if (string.IsNullOrEmpty(Context.Item.MetaData))
				{
					Context.Window.UpdateKeywords(DocumentText, Context.Item.LibraryName, Context.Item.path, Context.Window.documentCancellation.Token, true);
					Context.Window.ViewModel.iAllanexShowKeywordUpdateButton = false;
					return;
				}
				Context.Window.ViewModel.iAllanexAllKeywords = Context.Item.MetaData;
				Context.Window.ViewModel.iAllanexShowKeywordUpdateButton = true;
			}

			internal void ReloadDocument()
			{
				// Uses documentCancellation, so a cancelled document load drops this text in
				// LoadDocumentContent.
				Context.Window.LoadDocumentContent(Context.Item.path, DocumentText, Context.Window.documentCancellation.Token);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct StartupSequence : IAsyncStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			public MainWindow2 Owner;

			private TaskAwaiter stepAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int step = State;
				try
				{
					TaskAwaiter awaiter;
					if (step < 1)
					{
						if (step == 0)
						{
							Resume().GetResult();
						}
						else if (!StartupRegistry.IsAutoStartEnabled())
						{
							// The prompt runs through the UI dispatcher, and the task it returns
							// is what this step awaits.
							awaiter = Application.Current.Dispatcher.Invoke<Task>(StaticCallbacks.Shared.PromptAutoStartAsync).GetAwaiter();
							if (Suspend(ref awaiter, 0))
							{
								return;
							}
							awaiter.GetResult();
						}
					}
					if (step < 2)
					{
						if (step == 1)
						{
							Resume().GetResult();
						}
						else if (!Settings.Default.InitialInfoShown)
						{
							// The flag is set before the check runs, so the step does not repeat
							// on a later start even if the check fails.
							Settings.Default.InitialInfoShown = true;
							awaiter = Application.Current.Dispatcher.Invoke<Task>(Owner.CheckNetworkAsync).GetAwaiter();
							if (Suspend(ref awaiter, 1))
							{
								return;
							}
							awaiter.GetResult();
						}
						// Runs after step 1 both on a fresh run and on a resume at step 0 or 1. A
						// resume at a later step skips it, so the window is shown once.
						Owner.Show();
						Owner.Activate();
						Owner.ShowSidePanel();
					}
					if (step < 3)
					{
						if (step == 2)
						{
							Resume().GetResult();
						}
						else if (AppLifecycle.GetSearchCount() > 20 && !Settings.Default.SearchQuerryHistoryMapShownOnce)
						{
							AppLifecycle.PrepareHistoryMap();
							Settings.Default.SearchQuerryHistoryMapShownOnce = true;
							awaiter = AppLifecycle.ShowNotificationAsync(StringDecoder.GetString(-694672661), StringDecoder.GetString(-694672739), StringDecoder.GetString(-694672770)).GetAwaiter();
							if (Suspend(ref awaiter, 2))
							{
								return;
							}
							awaiter.GetResult();
						}
					}
					if (step < 4)
					{
						if (step == 3)
						{
							Resume().GetResult();
						}
						else if (LibTools.AvailableLibs.Count == 0)
						{
							awaiter = Application.Current.Dispatcher.Invoke<Task>(Owner.OpenLibraryFlyoutAsync).GetAwaiter();
							if (Suspend(ref awaiter, 3))
							{
								return;
							}
							awaiter.GetResult();
						}
					}
					if (step == 4)
					{
						Resume().GetResult();
					}
					else if (LicenseCheck.IsLicensed())
					{
						awaiter = AppHelpers.ApplyStartupSettingAsync().GetAwaiter();
						if (Suspend(ref awaiter, 4))
						{
							return;
						}
						awaiter.GetResult();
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

			/// <summary>
			/// Returns false for an awaiter that is already done, so the caller reads it at once.
			/// Otherwise it stores the step in State, keeps the awaiter, and registers this struct
			/// to continue.
			/// </summary>
			private bool Suspend(ref TaskAwaiter awaiter, int step)
			{
				if (awaiter.IsCompleted)
				{
					return false;
				}
				State = step;
				stepAwaiter = awaiter;
				Builder.AwaitUnsafeOnCompleted<TaskAwaiter, StartupSequence>(ref awaiter, ref this);
				return true;
			}

			/// <summary>
			/// Takes the stored awaiter, clears its field and sets State to -1 (running) before the
			/// caller reads the result.
			/// </summary>
			private TaskAwaiter Resume()
			{
				TaskAwaiter awaiter = stepAwaiter;
				stepAwaiter = default(TaskAwaiter);
				State = -1;
				return awaiter;
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		private sealed class SearchClosure
		{
			/// <summary>
			/// Carries one search's inputs and outputs: RunSearch reads Query, Folders, MaxResults
			/// and LikeText, and writes Results and Elapsed.
			/// </summary>
			public List<LibTools.ResultItem> Results;

			public string Query;

			public List<string> Folders;

			public int MaxResults;

			public long Elapsed;

			public string LikeText;

			internal void RunSearch()
			{
				// A MaxResults of 0 means "use the MaxSearchResults setting". Elapsed is passed by
				// ref, so the search can advance it.
				Results = LibTools.SearchMLT2(Query, Folders, (MaxResults == 0) ? Settings.Default.MaxSearchResults : MaxResults, ref Elapsed, LikeText, false, false, -99);
			}
		}

		[AsyncStateMachine(typeof(ResultSelectionStateMachine))]
		private void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ResultSelectionStateMachine stateMachine = default(ResultSelectionStateMachine);
			stateMachine.Owner = this;
			stateMachine.Builder = AsyncVoidMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
		}

		/// <summary>
		/// The preview of the selected result, run on its own task: the text comes decompressed in
		/// Content, or else from the index by the document id in Selection.Index.
		/// </summary>
		private sealed class PreviewLoader
		{
			public PreviewSelection Selection;

			public bool Recursive;

			public bool IncludeHidden;

			public string Content;

			/// <summary>
			/// With Index 0 or more, the text is read and decompressed from the index. With -1,
			/// Content is used as it is. The result goes to the window with the host's preview
			/// token.
			/// </summary>
			internal void Start()
			{
				string text = Content;
				if (Selection.Index >= 0)
				{
					// .Result blocks this background task until decompression ends, and a failure
					// surfaces wrapped in an AggregateException.
					text = Allanex.Indexing.Index.Provider.DecompressAsync(IndexTools.GetEncTextDoc(Selection.Index)).Result;
				}
				Selection.Host.LoadDocumentContent(Selection.Item.path, text, Selection.Host.previewCancellation.Token);
			}
		}

		[AsyncStateMachine(typeof(ShowAboutStateMachine))]
		private void OnRateClick(object sender, RoutedEventArgs e)
		{
			ShowAboutStateMachine stateMachine = default(ShowAboutStateMachine);
			stateMachine.Builder = AsyncVoidMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
		}

		[AsyncStateMachine(typeof(UpdateDialogState))]
		private Task ShowUpgradeDialogAsync()
		{
			UpdateDialogState stateMachine = default(UpdateDialogState);
			stateMachine.Owner = this;
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		private async void OnUpgradeClick(object sender, RoutedEventArgs e)
		{
			// Awaiting here makes a fault from the dialog task surface on the UI thread's context.
			await ShowUpgradeDialogAsync();
		}

		[AsyncStateMachine(typeof(JoinSharedLibraryStateMachine))]
		private void OnSharedLibraryClick(object sender, RoutedEventArgs e)
		{
			// The event args are copied into the state machine, which reads OriginalSource to find
			// the clicked list item.
			JoinSharedLibraryStateMachine stateMachine = default(JoinSharedLibraryStateMachine);
			stateMachine.Owner = this;
			stateMachine.Args = e;
			stateMachine.Builder = AsyncVoidMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
		}

		[AsyncStateMachine(typeof(ThumbnailBuilder))]
		private Task<BitmapImage> GetShellThumbnailAsync(string path)
		{
			// The returned task is already complete, because the state machine finishes in its
			// first MoveNext.
			ThumbnailBuilder stateMachine = default(ThumbnailBuilder);
			stateMachine.Owner = this;
			stateMachine.Path = path;
			stateMachine.Builder = AsyncTaskMethodBuilder<BitmapImage>.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// The start of the window: the idle indexing, the indexer messages, the stop lists, the
		/// libraries with the account, the pedias and the saved maps come up before the startup prompts run.
		/// </summary>
		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			ApplyIndexingSettings();
			// OnFileIndexed handles each message the indexer raises from here on.
			IndexTools.AddMessage += OnFileIndexed;
			// These Task-returning calls are not awaited: each runs until its first incomplete
			// await, so StartupAsync can begin before the pedias or the index work finish.
			ReloadStopListsAsync();
			RebuildIndexAsync();
			LoadPediasAsync();
			MapFileManager.LoadMapPreviews();
			StartupAsync();
		}

		[AsyncStateMachine(typeof(StartupSequence))]
		private void StartupAsync()
		{
			// An async void start: the startup steps continue through the builder, and the load
			// handler returns without waiting for them.
			StartupSequence stateMachine = default(StartupSequence);
			stateMachine.Owner = this;
			stateMachine.Builder = AsyncVoidMethodBuilder.Create();
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
		}

		/// <summary>
		/// The thumbnail of a file kept by a cloud provider: the provider named in the path gives
		/// the picture's address.
		/// </summary>
		private async Task<BitmapImage> GetFileThumbnailAsync(string path, string fileId, bool newInstance)
		{
			// The provider name is read from the path with the same pattern the selection handler
			// uses. newInstance is passed on to the provider lookup.
			Allanex.Indexing.Index.Provider provider = IndexTools.GetProviderInstance(Regex.Match(path, StringDecoder.GetString(-694674608)).Groups[1].Value, newInstance);
			// A missing provider or a failed connection yields null without asking for a URL. The
			// account email and password are decrypted from the settings for each call.
			if (provider == null || !await provider.AsyncEnsureConnection(Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail), Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW), true))
			{
				return null;
			}
			string url = await provider.GetThumbnailURLAsync(fileId);
			// An empty URL also yields null; otherwise the image is fetched at a width of 400.
			return string.IsNullOrEmpty(url) ? null : await GetThumbnailFromURL(url, 400);
		}

		/// <summary>
		/// Reads the pedias kept on disk and the pedia changes queued in the last run; the queue
		/// and the lists shared with this account are then fetched from the backend.
		/// </summary>
		private async Task LoadPediasAsync()
		{
			// A pedia file that fails to open or deserialize is skipped silently, and the loop
			// goes on.
			foreach (string file in Directory.EnumerateFiles(pediaFolderPath, StringDecoder.GetString(-694668122)))
			{
				try
				{
					using (FileStream stream = File.OpenRead(file))
					{
						ViewModel.AllanexPedias.Add(ProtoBuf.Serializer.Deserialize<AllanexPedia>(stream));
					}
				}
				catch
				{
				}
			}
			// A default pedia owned by ownerName is added when none loaded, so index 0 below
			// always exists.
			if (ViewModel.AllanexPedias.Count == 0)
			{
				ViewModel.AllanexPedias.Add(new AllanexPedia { Name = StringDecoder.GetString(-694667781), Owner = ownerName });
			}
			ViewModel.SelectedAllanexPedia = ViewModel.AllanexPedias[0];
			string queueFile = DataFolder + StringDecoder.GetString(-694671084);
			if (File.Exists(queueFile))
			{
				using (FileStream stream = File.OpenRead(queueFile))
				{
					// A missing Qlist counts as empty, so an empty queue file queues nothing.
					foreach (AllanexPediaNetworkQueueItem item in ProtoBuf.Serializer.Deserialize<AllanexPediaNetworkQueueArray>(stream).Qlist ?? new AllanexPediaNetworkQueueItem[0])
					{
						AllanexPediaNetworkState.Enqueue(item);
					}
				}
			}
			// The queue is flushed before the shared lists are fetched.
			await FlushNetworkQueueAsync(true);
			await LoadSharedPediaListsAsync(true);
		}

		/// <summary>
		/// Shows a document's text, unless a newer document replaced it.
		/// </summary>
		private void LoadDocumentContent(string path, string text, CancellationToken cancellationToken)
		{
			// Dispatcher.Invoke waits for the UI thread. The cancellation check runs there, so
			// text for a selection replaced in the meantime is dropped.
			Dispatcher.Invoke(delegate
			{
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				// A null text shows as empty.
				ViewModel.iAllanexTextExtract = text ?? string.Empty;
			});
		}

		private static partial class StaticCallbacks
		{
			internal static partial class Shared
			{
				/// <summary>
				/// Asks once whether the program starts with Windows.
				/// </summary>
				internal static async Task PromptAutoStartAsync()
				{
					MessageDialogResult result = await DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, "Allanex", "Start Allanex with Windows?", MessageDialogStyle.AffirmativeAndNegative);
					// Only the affirmative button turns auto start on. The setting is saved at
					// once.
					Settings.Default.RunAtStartup = result == MessageDialogResult.Affirmative;
					Settings.Default.Save();
				}
			}
		}

		private Task CheckNetworkAsync()
		{
			// The check runs synchronously and the returned task is already complete, so startup
			// step 1 never suspends.
			CheckNetworkConnectionIfNeeded();
			return Task.CompletedTask;
		}

		/// <summary>
		/// With no library yet, the library flyout opens so one can be added.
		/// </summary>
		private Task OpenLibraryFlyoutAsync()
		{
			// Also returns a completed task, so startup step 3 continues without suspending.
			ViewModel.IsLibraryFlyoutOpen = true;
			return Task.CompletedTask;
		}
	}
}
