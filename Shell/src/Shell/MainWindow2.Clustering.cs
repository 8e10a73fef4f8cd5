/*
 * Handles sharing and unsharing of the selected pedia, rebuilds the clustered result map from the
 * current search results, opens a selected result, and removes server-side libraries that the
 * account owns but no longer has locally. The small nested classes hold the state for callbacks
 * passed to Parallel.ForEach, FindIndex, SingleOrDefault and the dispatcher, so each carries the
 * fields its callback reads. A map rebuild runs in stages: MapItemCollector converts results in
 * parallel, Clustering groups them, and the groups are flattened back into result items tagged
 * with their cluster name. Progress is reported as a percentage that climbs from 0 to 100 across
 * these stages.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Indexing.Index.Parsers;
using AllanexMap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Shell
{
    public sealed partial class MainWindow2 : MetroWindow
    {
        /// <summary>
        /// Shares the selected pedia after checks, then either queues an upload with optional
        /// invitation emails or calls UnsharePediaAsync on the pedia, depending on the dialog's Status.
        /// </summary>
        private async void SharePedia(object sender, RoutedEventArgs e)
        {
            // The first entry of AllanexPedias is never shareable, so it is rejected with a
            // message.
            if (ViewModel.SelectedAllanexPedia == ViewModel.AllanexPedias[0])
            {
                MessageBox.Show(StringDecoder.GetString(-694672978), StringDecoder.GetString(-694654954));
                return;
            }
            // Only the owner may share, so a pedia whose Owner differs from ownerName is refused,
            // and the message names the actual owner.
            if (ViewModel.SelectedAllanexPedia.Owner != ownerName)
            {
                MessageBox.Show(StringDecoder.GetString(-694673131) + ViewModel.SelectedAllanexPedia.Owner, StringDecoder.GetString(-694669582));
                return;
            }
            // A false result from czl ends the share before any dialog opens.
            if (!await czl())
            {
                return;
            }

            string pendingAction;
            bool notifyContacts;
            List<string> names;
            using (SharePediaDialog dialog = new SharePediaDialog(ViewModel, ViewModel.SelectedAllanexPedia))
            {
                if (!dialog.ShowDialog().Value)
                {
                    return;
                }
                // The dialog's values are copied into locals here because the using block disposes
                // the dialog before they are used below.
                pendingAction = dialog.Status;
                notifyContacts = dialog.NotifyContacts;
                names = dialog.Contacts;
                string description = dialog.Description;
                // The three fields are written under ViewModel.NogglepediaLock so other code holding that lock
                // sees them change together.
                lock (ViewModel.NogglepediaLock)
                {
                    ViewModel.SelectedAllanexPedia.Description = description;
                    ViewModel.SelectedAllanexPedia.SharedWith = names;
                    ViewModel.SelectedAllanexPedia.UseAutoInvite = notifyContacts;
                }
            }

            if (pendingAction == StringDecoder.GetString(-694653236))
            {
                AllanexPediaNetworkQueueItem item = new AllanexPediaNetworkQueueItem();
                item.QueueAction = actionType.UPLOADPEDIA;
                item.PediaName = ViewModel.SelectedAllanexPedia.Name;
                item.PediaOwner = ViewModel.SelectedAllanexPedia.Owner;
                // The upload is queued before the online check, so when offline the item stays in
                // AllanexPediaNetworkState and the method returns without flushing it or sending
                // email.
                AllanexPediaNetworkState.Enqueue(item);
                if (!Utils.isOnline)
                {
                    return;
                }
                bool sendEmail = await FlushNetworkQueueAsync(false);
                // Emails go out only when the dialog asked to notify contacts and
                // FlushNetworkQueueAsync returned true.
                if (!(notifyContacts && sendEmail))
                {
                    return;
                }
                // The sender address in the mail body comes from the stored account email,
                // decrypted with Utils.DecryptStringElsaNex.
                string decryptedEmail = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                string body = StringDecoder.GetString(-694669592) + decryptedEmail + StringDecoder.GetString(-694669650) + ViewModel.SelectedAllanexPedia.Name + StringDecoder.GetString(-694669701) + ViewModel.SelectedAllanexPedia.Description;
                string infoSubject = StringDecoder.GetString(-694669804) + ViewModel.SelectedAllanexPedia.Name;
                if (!await EMailAPI.InfoEMail(names, body, infoSubject, true))
                {
                    MessageBox.Show(StringDecoder.GetString(-694669762), StringDecoder.GetString(-694669420));
                }
            }
            else if (pendingAction == StringDecoder.GetString(-694653361))
            {
                await UnsharePediaAsync(ViewModel.SelectedAllanexPedia);
            }
        }

        /// <summary>
        /// Carries the progress reporter, dialog controller, cancel token and window for one map
        /// rebuild. The caller sets these fields before calling RebuildAllanexMapAsync, and
        /// DialogController must be non-null because CloseAsync is called on it unconditionally at
        /// the end.
        /// </summary>
        private sealed class MapBuildContext
        {
            public IProgress<string> ProgressReporter;

            public ProgressDialogController DialogController;

            public CancellationToken CancelToken;

            public MainWindow2 Window;

            public MapBuildContext()
            {
            }

            /// <summary>
            /// Progress steps through fixed offsets: two stages of 10 bring it to 20, the parallel
            /// pass reports 20 to 60 per item, then 40 and 30 are added to reach 90, and a final 10
            /// gives 100. The method returns true on completion and throws
            /// OperationCanceledException when the token is cancelled.
            /// </summary>
            internal async Task<bool> RebuildAllanexMapAsync()
            {
                MapItemCollector context = new MapItemCollector();
                context.Owner = this;
                context.ProgressOffset = 0;
                statusPrefix = StringDecoder.GetString(-694680207);
                context.ProgressOffset += 10;
                ProgressReporter?.Report(context.ProgressOffset + StringDecoder.GetString(-694680292));
                statusPrefix = StringDecoder.GetString(-694680315);
                context.ProgressOffset += 10;
                ProgressReporter?.Report(context.ProgressOffset + StringDecoder.GetString(-694680292));
                context.processedCount = 0.0;
                context.TotalCount = Window.SearchResults.Count();
                context.Results = new List<AllanexMap.ResultItem>();
                statusPrefix = StringDecoder.GetString(-694680278);
                context.AllowLeadingWildcard = Allanex.Client.Properties.Settings.Default.AllowLeadingWildcardSearch;
                context.QueryText = LastQuery;
                context.lockObject = new object();
                // ProcessResultItem runs on several threads at once and appends in whatever order
                // the threads finish, so the list is re-sorted by score immediately after.
                Parallel.ForEach(Window.SearchResults, context.ProcessResultItem);
                context.Results = context.Results.OrderByDescending(StaticCallbacks.Shared.ByScore).ToList();
                // These two additions move the offset from 20 to 90; the per-item reports during
                // the parallel pass never changed ProgressOffset itself.
                context.ProgressOffset += 40;
                context.ProgressOffset += 30;
                statusPrefix = StringDecoder.GetString(-694680840);
                if (ProgressReporter != null)
                {
                    ProgressReporter.Report(context.ProgressOffset + StringDecoder.GetString(-694680292));
                    DialogController.SetMessage(statusPrefix + StringDecoder.GetString(-694653335) + context.ProgressOffset + StringDecoder.GetString(-694680945));
                }
                // StopWordsSaved is passed in and then reset to false, so a later rebuild sees
                // true only if something sets it again in between.
                List<GroupItem> groups = Clustering.BuildAllanexMap(context.Results, LastQuery, Window.StopWordsSaved, Allanex.Client.Properties.Settings.Default.UseStrongClustering);
                Window.StopWordsSaved = false;
                context.ProgressOffset += 10;
                statusPrefix = StringDecoder.GetString(-694680902);
                if (ProgressReporter != null)
                {
                    ProgressReporter.Report(context.ProgressOffset + StringDecoder.GetString(-694680292));
                    DialogController.SetMessage(statusPrefix + StringDecoder.GetString(-694653335) + context.ProgressOffset + StringDecoder.GetString(-694680945));
                }
                // LibraryCounts is refilled from scratch on each rebuild, one entry per group with
                // its document count.
                LibraryCounts.Clear();
                foreach (GroupItem item in groups)
                {
                    LibraryCounts.Add(item.Name, item.DocCount);
                }
                // ShowIndexMapAsync is started and not awaited; the rebuild does not wait for it.
                Task.Run(Window.ShowIndexMapAsync);
                // resultItems is cleared and rebuilt from the groups, so its order follows group
                // order and then the order of each group's docs, not the score order.
                resultItems.Clear();
                foreach (GroupItem group in groups)
                {
                    foreach (string doc in group.docs)
                    {
                        ResultPathFilter filter = new ResultPathFilter();
                        filter.path = doc;
                        // Each clustered document is matched back to the first search result with
                        // the same path. A path with no match gives -1 and is skipped, so it does
                        // not appear in resultItems.
                        int resultIndex = Window.SearchResults.FindIndex(filter.HasPath);
                        if (resultIndex == -1)
                        {
                            continue;
                        }
                        LibTools.ResultItem resultItem = new LibTools.ResultItem();
                        resultItem.File = Window.SearchResults[resultIndex].File;
                        resultItem.path = Window.SearchResults[resultIndex].path;
                        resultItem.Author = Window.SearchResults[resultIndex].Author;
                        resultItem.LastModified = Window.SearchResults[resultIndex].LastModified;
                        resultItem.Size = Window.SearchResults[resultIndex].Size;
                        resultItem.Score = Window.SearchResults[resultIndex].Score;
                        resultItem.MetaData = Window.SearchResults[resultIndex].MetaData;
                        resultItem.Type = Window.SearchResults[resultIndex].Type;
                        resultItem.OwnerEMail = Window.SearchResults[resultIndex].OwnerEMail;
                        resultItem.LibraryName = Window.SearchResults[resultIndex].LibraryName;
                        resultItem.LuceneDocID = Window.SearchResults[resultIndex].LuceneDocID;
                        resultItem.FileId = Window.SearchResults[resultIndex].FileId;
                        resultItem.LibraryType = Window.SearchResults[resultIndex].LibraryType;
                        // Snippet and enc are carried over only for managed libraries. enc is
                        // copied only when longer than 3 characters, which differs from the
                        // longer-than-5 test that ProcessResultItem uses before decompressing.
                        if (Window.ViewModel.IsActiveManagedLibraries)
                        {
                            resultItem.snippet = Window.SearchResults[resultIndex].snippet;
                            if (Window.SearchResults[resultIndex].enc.Length > 3)
                            {
                                resultItem.enc = Window.SearchResults[resultIndex].enc;
                            }
                        }
                        // The group's Name becomes the item's cluster label, which is how each
                        // result records the group it fell into.
                        resultItem.cluster = group.Name;
                        resultItems.Add(resultItem);
                    }
                }
                // The UI refresh is posted to the LibraryView dispatcher without waiting, so the
                // method continues to the cancellation check while the update is still queued.
                LibraryView.Dispatcher.BeginInvoke(new Action(Window.UpdateResultItems));
                // Cancellation is checked only once all the work is done. When it fires,
                // StatusInfo is left as is and the dialog is not closed here.
                CancelToken.ThrowIfCancellationRequested();
                Window.ViewModel.StatusInfo = string.Empty;
                await DialogController.CloseAsync();
                return true;
            }
        }

        private async void OpenSelectedResult(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selection. A selected item that is not a
            // LibTools.ResultItem makes the cast throw, and the catch turns that into a silent
            // return.
            if (ResultsList.SelectedItems.Count <= 0)
            {
                return;
            }
            LibTools.ResultItem item = null;
            try
            {
                item = (LibTools.ResultItem)ResultsList.SelectedItem;
            }
            catch
            {
                return;
            }
            if (item == null)
            {
                return;
            }
            // The false argument is passed through to OpenLibraryItemAsync unchanged.
            await OpenLibraryItemAsync(item, false);
        }

        /// <summary>
        /// Holds the file and the parsed text for one extraction. Item must be set before
        /// ParseContent runs, and the result is left in ParsedText for the caller to read.
        /// </summary>
        private sealed class ContentExtractor
        {
            public string ParsedText;

            public FileInfoContext Item;

            public ContentExtractor()
            {
            }

            internal void ParseContent()
            {
                ParsedText = FileParser.Parse(Item.TargetFile, 0, true);
            }
        }

        /// <summary>
        /// Does nothing when offline. Otherwise each library the server lists as owned by the
        /// session's email is looked for in the three local library lists, and it is deleted on the
        /// server only when none of them has it.
        /// </summary>
        private async Task SyncOwnedLibrariesAsync()
        {
            if (!Utils.isOnline)
            {
                return;
            }
            List<sharedlibinfoR> ownedLibraries = await Allanex.Client.SelraNix.GetOwnedLibrariesRAsync(Allanex.Client.SelraNix.SessionInfo.email);
            ownedLibraries = await Allanex.Client.SelraNix.GetOwnedLibrariesRAsync(Allanex.Client.SelraNix.SessionInfo.email);
            foreach (sharedlibinfoR library in ownedLibraries)
            {
                LibraryMatchFilter filter = new LibraryMatchFilter();
                filter.Owner = this;
                filter.Library = library;
                // SingleOrDefault returns null when nothing matches and throws when a list holds
                // more than one match for the same library.
                LibTools.LibInfo libInfo = LibTools.AvailableLibs.SingleOrDefault(filter.MatchesLibrary);
                LibTools.LibInfo teamLibInfo = LibTools.AvailableLibsTeam.SingleOrDefault(filter.MatchesLibraryByEmail);
                LibTools.LibInfo unavailableLibInfo = LibTools.AvailableLibsTeamNotAvailable.SingleOrDefault(filter.MatchesLibraryByOwner);
                if (libInfo != null || teamLibInfo != null || unavailableLibInfo != null)
                {
                    continue;
                }
                // A failed delete shows a message and the loop moves on to the next library. A
                // successful delete updates the right-hand status text on the UI thread through
                // Dispatcher.Invoke.
                if (!await DeleteSharedLibraryAsync(filter.Library.LibName, false))
                {
                    MessageBox.Show(StringDecoder.GetString(-694667304));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(filter.UpdateStatusRight));
                }
            }
        }

        /// <summary>
        /// Lets a queued network item be matched to its pedia. A pedia matches only when both its
        /// name and its owner equal the queue item's, so pedias with the same name but different
        /// owners stay distinct.
        /// </summary>
        private sealed class NetworkItemContext
        {
            public AllanexPediaNetworkQueueItem QueueItem;

            public NetworkItemContext()
            {
            }

            internal bool MatchesPedia(AllanexPedia pedia)
            {
                return pedia.Name == QueueItem.PediaName && pedia.Owner == QueueItem.PediaOwner;
            }
        }
    
        /// <summary>
        /// Turns the results into the items clustering reads, on the threads of Parallel.ForEach.
        /// </summary>
        private sealed class MapItemCollector
        {
            public MapBuildContext Owner;

            /// <summary>
            /// This is the base percentage when the parallel pass starts, which is 20 when
            /// RebuildAllanexMapAsync sets it. Each item reports a value from this base up to base
            /// plus 40.
            /// </summary>
            public double ProgressOffset;

            /// <summary>
            /// This is a double so the division by TotalCount is not integer division. With 20 as
            /// the base, item 5 of 10 reports 20 + 5/10*40 = 40.
            /// </summary>
            public double processedCount;

            public int TotalCount;

            public List<AllanexMap.ResultItem> Results;

            public bool AllowLeadingWildcard;

            public string QueryText;

            public object lockObject;

            /// <summary>
            /// Uses the decompressed enc as the content when enc is longer than 5 characters, and
            /// the plain snippet otherwise.
            /// </summary>
            internal void ProcessResultItem(LibTools.ResultItem item)
            {
                string content = item.snippet;
                if (item.enc != null && item.enc.Length > 5)
                {
                    content = Allanex.Indexing.Index.Provider.Decompress(item.enc);
                }
                AllanexMap.ResultItem mapItem = new AllanexMap.ResultItem
                {
                    path = item.path,
                    File = item.File,
                    Author = item.Author,
                    LastModified = item.LastModified,
                    Size = item.Size,
                    Score = item.Score,
                    MetaData = item.MetaData,
                    Type = item.Type,
                    OwnerEMail = item.OwnerEMail,
                    snippet = content
                };
                // The shared Results list and counter are changed only inside this lock, since
                // several threads call this method at the same time. Reporting happens inside the
                // lock too, so the reported counts rise in order.
                lock (lockObject)
                {
                    Results.Add(mapItem);
                    processedCount++;
                    Owner.ProgressReporter?.Report((ProgressOffset + processedCount / TotalCount * 40).ToString("0") + StringDecoder.GetString(-694680292));
                }
            }
        }

        /// <summary>
        /// Matches a result by exact, case-sensitive path equality. FindIndex uses it to map
        /// clustered documents back to search results.
        /// </summary>
        private sealed class ResultPathFilter
        {
            public string path;

            internal bool HasPath(LibTools.ResultItem item)
            {
                return item.path == path;
            }
        }

        private sealed class FileInfoContext
        {
            public System.IO.FileInfo TargetFile;
        }

        /// <summary>
        /// Finds a library the account owns on the server among the local lists.
        /// </summary>
        private sealed class LibraryMatchFilter
        {
            public MainWindow2 Owner;

            public sharedlibinfoR Library;

            internal bool MatchesLibrary(LibTools.LibInfo libInfo)
            {
                return libInfo.LibName == Library.LibName;
            }

            internal bool MatchesLibraryByEmail(LibTools.LibInfo libInfo)
            {
                // Team libraries match on name and contact email together.
                return libInfo.LibName == Library.LibName && libInfo.ContactEmail == Library._contactemail;
            }

            internal bool MatchesLibraryByOwner(LibTools.LibInfo libInfo)
            {
                // Libraries that are not available match on name and contact name together.
                return libInfo.LibName == Library.LibName && libInfo.ContactName == Library._contactname;
            }

            /// <summary>
            /// Runs through the dispatcher after a successful delete and shows the localized
            /// removal text followed by the library name.
            /// </summary>
            internal void UpdateStatusRight()
            {
                Owner.ViewModel.StatusInfoRight = Allanex.Application.Localization.Langugetag2("519#Removed the designated library from your library") + ": " + Library.LibName;
            }
        }
    }
}
