/*
 * Runs the window's longer operations as asynchronous state-machine structs, each started by a
 * small method that fills in the owner, creates a builder, sets State to -1 and calls Start. The
 * operations are: appending the remaining search hits, saving everything and shutting the
 * application down when the window closes, opening the selected document, reloading the stop word
 * and stop label lists, saving the index, leaving a shared pedia, and importing a downloaded
 * library archive behind a password. Each MoveNext reads State to find where to resume: -1 is a
 * fresh or running entry, 0 or higher marks the await it is suspended on, and -2 means finished. A
 * pending awaiter is kept in a field while suspended and cleared on resume. Any exception reaches
 * the builder through SetException, which faults the returned Task or, for the void handlers, is
 * raised on the synchronization context captured at start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Ionic.Zip;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;
using AllanexBackend;
using ProtoBuf;

namespace Shell
{
    public sealed partial class MainWindow2 : MetroWindow
    {
        private partial struct LoadRemainingResultsStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// -1 before the first run and while running, 0 while suspended on the background fill,
            /// -2 once SetResult or SetException has been called.
            /// </summary>
            public int State;

            /// <summary>
            /// Owns the Task returned by LoadRemainingResultsAsync; that task completes only
            /// through SetResult or SetException below.
            /// </summary>
            public AsyncTaskMethodBuilder Builder;

            /// <summary>
            /// Window whose SearchResults and ViewModel receive the loaded hits.
            /// </summary>
            public MainWindow2 Owner;

            /// <summary>
            /// Kept in a field rather than a local because it is read again after resuming from the
            /// await.
            /// </summary>
            private RemainingResults Job;

            /// <summary>
            /// Holds the pending awaiter between suspension and resumption; it is reset to default
            /// on resume.
            /// </summary>
            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // The local copy decides the branch; the field itself is rewritten before any
                // suspension.
                int state = this.State;
                try
                {
                    string timingInfo;
                    TaskAwaiter awaiter;
                    // Any state other than 0 is the first entry, so the job is created and started
                    // here.
                    if (state != 0)
                    {
                        // The background fill brings the hits not loaded yet; they are added to
                        // the results already shown.
                        Job = new RemainingResults();
                        // Elapsed starts at zero, so the status line has no timing part unless
                        // FillResults sets a positive value.
                        Job.Elapsed = 0L;
                        Job.Results = new List<LibTools.ResultItem>();
                        // FillResults runs on the thread pool and fills Job.Results; nothing is
                        // added to the view until it has finished.
                        awaiter = Task.Run(new Action(Job.FillResults)).GetAwaiter();
                        // A task that is already complete continues at once on the same call
                        // without suspending.
                        if (!awaiter.IsCompleted)
                        {
                            // State 0 and the stored awaiter tell the next MoveNext to take the
                            // resume branch; AwaitUnsafeOnCompleted calls MoveNext again when the
                            // task ends, and the return hands control back to the caller.
                            this.State = 0;
                            this.Awaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: the stored awaiter is taken, the field cleared and State
                        // set back to -1 for the rest of the run.
                        awaiter = this.Awaiter;
                        this.Awaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    // Rethrows any exception from FillResults, which then reaches the catch below
                    // and faults the task; in that case neither collection is changed.
                    awaiter.GetResult();
                    // The same items go to both SearchResults and the view model's Resultitemscol,
                    // in the order FillResults produced them.
                    Owner.SearchResults.AddRange(Job.Results);
                    // The lock on resultItemsLock is held while adding the items, one call each.
                    lock (Owner.ViewModel.resultItemsLock)
                    {
                        foreach (LibTools.ResultItem item in Job.Results)
                        {
                            Owner.ViewModel.Resultitemscol.Add(item);
                        }
                    }
                    timingInfo = string.Empty;
                    // The timing part of the status line appears only when Elapsed is positive.
                    // With zero it stays empty and the rest of the status is still set.
                    if (Job.Elapsed > 0L)
                    {
                        timingInfo = StringDecoder.GetString(-694677181) + Job.Elapsed.ToString() + StringDecoder.GetString(-694677173);
                    }

                    // Status text is the searcher's document count, a separator, the global hit
                    // count, another separator and the optional timing part; for example 5000
                    // documents and 12 hits with Elapsed 0 gives the two counts with nothing after
                    // the last separator.
                    int maxDoc = IndexTools.MainIndexSearcherMaxDoc();
                    Owner.ViewModel.StatusInfo = string.Concat(maxDoc.ToString(), StringDecoder.GetString(-694677146), LibTools._hits.Count,
                        StringDecoder.GetString(-694677231), timingInfo);
                }
                catch (Exception ex)
                {
                    // -2 marks the machine finished; SetException hands the exception to the Task
                    // so an awaiting caller sees it.
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Passes the boxed copy of this struct to the builder so later resumptions run on
                // that copy.
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct QueueSaveAndExit : IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while suspended on SavePediasAndShutdownAsync, -2 when finished.
            /// </summary>
            public int State;

            /// <summary>
            /// No Task is returned to the Closed handler's caller, so an exception here is raised
            /// on the synchronization context captured at start.
            /// </summary>
            public AsyncVoidMethodBuilder Builder;

            public MainWindow2 Owner;

            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                try
                {
                    string queuePath;
                    TaskAwaiter awaiter;
                    if (state != 0)
                    {
                        // The protocol is written to disk first, before anything that could throw
                        // later in the exit.
                        AppLifecycle.WriteProtocolToDisk();
                        // The index save is started but not awaited; its task is discarded and the
                        // exit carries on while it runs.
                        SaveIndexInBackgroundAsync();
                        // Only when the protocol reports errors, the DEBUG setting is on and no
                        // license is found does this start a process whose file and argument, a
                        // path under DataFolder, come from the string table.
                        if (AllanexProtocol.hasErrors && Settings.Default.DEBUG)
                        {
                            if (!LicenseCheck.IsLicensed())
                            {
                                Process.Start(StringDecoder.GetString(-694632104), DataFolder + StringDecoder.GetString(-694632114));
                            }
                        }

                        // Pedias are synced and the indexers stopped before the network queue is
                        // written.
                        awaiter = Owner.SavePediasAndShutdownAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.State = 0;
                            this.Awaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.Awaiter;
                        this.Awaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    awaiter.GetResult();
                    // The saved queue lives under DataFolder at a name from the string table.
                    queuePath = DataFolder + StringDecoder.GetString(-694671084);
                    // A non-empty queue is written with protobuf, File.Create replacing any
                    // earlier file; an empty queue instead removes the old file so no earlier
                    // queue is left behind.
                    if (AllanexPediaNetworkState.Count > 0)
                    {
                        AllanexPediaNetworkQueueArray queueArray = new AllanexPediaNetworkQueueArray();
                        queueArray.Qlist = AllanexPediaNetworkState.ToArray();
                        using (FileStream stream = File.Create(queuePath))
                        {
                            Serializer.Serialize(stream, queueArray);
                        }
                    }
                    else if (File.Exists(queuePath))
                    {
                        // A failed delete is ignored so the exit goes on.
                        try
                        {
                            File.Delete(queuePath);
                        }
                        catch
                        {
                        }
                    }

                    // The selected libraries are stored only after the pedias and queue are
                    // handled.
                    Owner.SaveSelectedLibraries();
                    try
                    {
                        // Every file in a folder named by the string table is deleted; a missing
                        // folder or a file that cannot be removed is ignored, one file at a time,
                        // so the rest are still tried.
                        DirectoryInfo directory = new DirectoryInfo(StringDecoder.GetString(-694632090));
                        foreach (FileInfo file in directory.GetFiles())
                        {
                            try
                            {
                                file.Delete();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The run-at-startup entry is updated only when no license is found; the
                    // setting decides between adding and removing it.
                    if (!LicenseCheck.IsLicensed())
                    {
                        if (Settings.Default.RunAtStartup)
                        {
                            // An elevated process writes the machine-wide entry, otherwise the
                            // current user's; only that one scope is changed and an entry in the
                            // other scope is left as it is.
                            if (StartupRegistry.IsRunningAsAdministrator())
                            {
                                StartupRegistry.AddLocalMachineRunEntry();
                            }
                            else
                            {
                                StartupRegistry.AddCurrentUserRunEntry();
                            }
                        }
                        else
                        {
                            if (StartupRegistry.IsRunningAsAdministrator())
                            {
                                StartupRegistry.RemoveLocalMachineRunEntry();
                            }
                            else
                            {
                                StartupRegistry.RemoveCurrentUserRunEntry();
                            }
                        }
                    }

                    // Reached only when no earlier step threw; an exception jumps to the catch and
                    // this call is not made from here.
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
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
        private struct OpenDocumentStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while suspended on OpenLibraryItemAsync, -2 when finished.
            /// </summary>
            public int State;

            public AsyncVoidMethodBuilder Builder;

            public MainWindow2 Owner;

            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                try
                {
                    // On first entry the work runs only when a document is selected, otherwise the
                    // handler finishes at once; a resume with state 0 enters regardless, since the
                    // selection is not read again after the await.
                    if (state == 0 || Owner.ViewModel.SelectedDocListViewItem != null)
                    {
                        TaskAwaiter awaiter;
                        if (state != 0)
                        {
                            // The selected item is passed with false as the second argument; the
                            // await finishes when the item has been opened.
                            awaiter = Owner.OpenLibraryItemAsync(Owner.ViewModel.SelectedDocListViewItem, false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                this.State = 0;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter);
                            this.State = -1;
                        }
                        awaiter.GetResult();
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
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
        private struct ReloadStopListsStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// 0 while suspended on ShowUserStopWords, 1 while suspended on ShowUserStopLabels, -1
            /// running, -2 finished.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public MainWindow2 Owner;

            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                try
                {
                    TaskAwaiter awaiter;
                    // State 1 means only the second dispatcher call is outstanding, so everything
                    // before it is skipped.
                    if (state != 1)
                    {
                        if (state != 0)
                        {
                            // The old list object is emptied before the field gets the new one, so
                            // anything still holding the old list sees it empty.
                            Owner.UserStopWords.Clear();
                            // UserStopWords and StopWordList both come from the same config file:
                            // one through ReadStopWords, the other as raw lines through
                            // ReadLinesSafe.
                            Owner.UserStopWords = Owner.ReadStopWords(Owner.GetStopWordsConfigPath());
                            Owner.StopWordList.Clear();
                            Owner.StopWordList = Owner.ReadLinesSafe(Owner.GetStopWordsConfigPath());
                            // List.Remove drops only the first line equal to each string from the
                            // string table and does nothing if it is absent, so the count below
                            // depends on whether those lines exist.
                            Owner.StopWordList.Remove(StringDecoder.GetString(-694649504));
                            Owner.StopWordList.Remove(StringDecoder.GetString(-694649574));
                            // The last UserStopWords.Count lines of the file are dropped from StopWordList.
                            // With 12 lines left after the two removals and 3 entries in UserStopWords,
                            // indices 9 to 11 go. If UserStopWords has more entries than the list,
                            // RemoveRange throws and the refresh task faults.
                            int wordStart = Owner.StopWordList.Count - Owner.UserStopWords.Count;
                            Owner.StopWordList.RemoveRange(wordStart, Owner.UserStopWords.Count);
                            // Stop words are fully reloaded and ShowUserStopWords has finished on the dispatcher
                            // before the stop labels are read.
                            awaiter = Application.Current.Dispatcher.InvokeAsync(new Action(Owner.ShowUserStopWords)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                this.State = 0;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.Awaiter;
                            this.Awaiter = default(TaskAwaiter);
                            this.State = -1;
                        }
                        // Past this point ShowUserStopWords has run, and the stop labels are
                        // rebuilt the same way from their own config file.
                        awaiter.GetResult();
                        Owner.UserStopLabels.Clear();
                        Owner.UserStopLabels = Owner.ReadStopLabels(Owner.GetStopLabelsConfigPath());
                        Owner.StopLabelList.Clear();
                        Owner.StopLabelList = Owner.ReadLinesSafe(Owner.GetStopLabelsConfigPath());
                        Owner.StopLabelList.Remove(StringDecoder.GetString(-694649504));
                        Owner.StopLabelList.Remove(StringDecoder.GetString(-694649574));
                        // Same rule as for stop words: the last UserStopLabels.Count lines are removed, and
                        // there must be at least that many.
                        int labelStart = Owner.StopLabelList.Count - Owner.UserStopLabels.Count;
                        Owner.StopLabelList.RemoveRange(labelStart, Owner.UserStopLabels.Count);
                        // The second dispatcher call resumes with State 1, which goes straight to
                        // the final GetResult.
                        awaiter = Application.Current.Dispatcher.InvokeAsync(new Action(Owner.ShowUserStopLabels)).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.State = 1;
                            this.Awaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.Awaiter;
                        this.Awaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    // Rethrows any exception from whichever dispatcher call was awaited last.
                    awaiter.GetResult();
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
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
        private struct SaveIndexStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while suspended on SaveIndexAsync, -2 when finished.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            /// <summary>
            /// Set from the static Instance by SaveIndexInBackgroundAsync, not from a caller's
            /// window.
            /// </summary>
            public MainWindow2 Owner;

            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                try
                {
                    TaskAwaiter awaiter;
                    if (state != 0)
                    {
                        // The whole job is one await of SaveIndexAsync; its exceptions fault this
                        // task, which the exit path does not await.
                        awaiter = Owner.SaveIndexAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.State = 0;
                            this.Awaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.Awaiter;
                        this.Awaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    awaiter.GetResult();
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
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
        private struct LeaveSharedPediaStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// 0 while suspended on the network flush, 1 while suspended on the list reload, -1
            /// running, -2 finished.
            /// </summary>
            public int State;

            public AsyncVoidMethodBuilder Builder;

            /// <summary>
            /// Its OriginalSource is where the walk up to the clicked list item begins.
            /// </summary>
            public RoutedEventArgs ClickArgs;

            public MainWindow2 Owner;

            /// <summary>
            /// A field so the result survives the flush await; it decides whether the failure
            /// message appears.
            /// </summary>
            private bool IsSuccess;

            /// <summary>
            /// Holds the FlushNetworkQueueAsync awaiter; the bool it yields is never read.
            /// </summary>
            private TaskAwaiter<bool> BoolAwaiter;

            /// <summary>
            /// Holds the awaiter for LoadSharedPediaListsAsync while state 1 is pending.
            /// </summary>
            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // A local, not a field, so it holds the clicked pedia only on the first entry; it
                // is read before the first suspension and not after.
                AllanexPediaListR pedia = default(AllanexPediaListR);
                int state = this.State;
                try
                {
                    TaskAwaiter reloadAwaiter;
                    if (state != 1)
                    {
                        if (state != 0)
                        {
                            // Walks parents in the visual tree from the click source until a
                            // ListBoxItem or the root is reached; a source that is not a
                            // DependencyObject makes the cast throw.
                            DependencyObject element = (DependencyObject)ClickArgs.OriginalSource;
                            for (; element != null && !(element is ListBoxItem); element = VisualTreeHelper.GetParent(element))
                            {
                            }

                            // A click with no ListBoxItem ancestor ends the handler quietly, with
                            // no message and no reload.
                            if (element == null)
                            {
                                this.State = -2;
                                this.Builder.SetResult();
                                return;
                            }

                            // The item content must be a AllanexPediaListR; any other content
                            // throws InvalidCastException and faults the handler.
                            pedia = (AllanexPediaListR)((ListBoxItem)element).Content;
                            IsSuccess = false;
                        }

                        // Every exception inside this block, including one from the flush, is
                        // swallowed; IsSuccess then stays false and the failure message is shown.
                        try
                        {
                            TaskAwaiter<bool> flushAwaiter;
                            // A resume with state 0 lands inside this same try, so a failed flush
                            // is swallowed like a first-pass error.
                            if (state != 0)
                            {
                                // The withdrawal is queued only when the pedia's sharedwith list
                                // contains ownerName.
                                if (pedia.sharedwith.Contains(ownerName))
                                {
                                    AllanexPediaNetworkQueueItem queueItem = new AllanexPediaNetworkQueueItem();
                                    // The item asks for the user to be withdrawn from the pedia;
                                    // PediaFilePath carries ownerName for that action.
                                    queueItem.QueueAction = actionType.WITHDRAWUSERFROMSHAREDPEDIA;
                                    queueItem.PediaName = pedia.PediaName;
                                    queueItem.PediaOwner = pedia.PediaOwner;
                                    queueItem.PediaFilePath = ownerName;
                                    // The request is queued before the online check. When offline
                                    // it stays in AllanexPediaNetworkState, which the exit path writes to disk if not
                                    // empty.
                                    AllanexPediaNetworkState.Enqueue(queueItem);
                                    if (Utils.isOnline)
                                    {
                                        // Called with false; the await finishes when the flush
                                        // task does.
                                        flushAwaiter = Owner.FlushNetworkQueueAsync(false).GetAwaiter();
                                        if (!flushAwaiter.IsCompleted)
                                        {
                                            this.State = 0;
                                            this.BoolAwaiter = flushAwaiter;
                                            this.Builder.AwaitUnsafeOnCompleted(ref flushAwaiter, ref this);
                                            return;
                                        }
                                        flushAwaiter.GetResult();
                                    }
                                    // Set after queueing whether or not the machine was online, so
                                    // an offline withdrawal also counts as success here.
                                    IsSuccess = true;
                                }
                                else
                                {
                                    // IsSuccess is still false on this path, so the failure
                                    // message below is shown after this one.
                                    MessageBox.Show(StringDecoder.GetString(-694675407));
                                }
                            }
                            else
                            {
                                flushAwaiter = this.BoolAwaiter;
                                this.BoolAwaiter = default(TaskAwaiter<bool>);
                                this.State = -1;
                                flushAwaiter.GetResult();
                                IsSuccess = true;
                            }
                        }
                        catch
                        {
                        }
                        if (!IsSuccess)
                        {
                            MessageBox.Show(StringDecoder.GetString(-694675050));
                        }

                        // The shared pedia lists are reloaded with true in every case that got
                        // this far, success or not.
                        reloadAwaiter = Owner.LoadSharedPediaListsAsync(true).GetAwaiter();
                        if (!reloadAwaiter.IsCompleted)
                        {
                            this.State = 1;
                            this.Awaiter = reloadAwaiter;
                            this.Builder.AwaitUnsafeOnCompleted(ref reloadAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        reloadAwaiter = this.Awaiter;
                        this.Awaiter = default(TaskAwaiter);
                        this.State = -1;
                    }
                    reloadAwaiter.GetResult();
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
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
        /// Holds the values shared between a library download and its import. ImportArchiveAsync
        /// reads ArchivePath, LibraryName and RequestedName, and reports progress through OwnerWindow.
        /// </summary>
        private sealed class LibDownloadContext
        {
            /// <summary>
            /// Compared with LibInfo.LibName in MatchesLibName.
            /// </summary>
            public string TargetLibName;

            /// <summary>
            /// Compared with shared library names and also used as the base of the first archive
            /// password tried.
            /// </summary>
            public string RequestedName;

            /// <summary>
            /// Second key of MatchesSharedLib; a name match alone is not enough.
            /// </summary>
            public string ContactName;

            /// <summary>
            /// Zip read by each extraction attempt; deleted when the user cancels or the last
            /// password fails.
            /// </summary>
            public string ArchivePath;

            /// <summary>
            /// Name of the extraction folder under the index folder and part of the status text.
            /// </summary>
            public string LibraryName;

            /// <summary>
            /// Set to false when a password prompt opens and to true only after a successful
            /// extraction; the other ends leave it false.
            /// </summary>
            public bool IsImportRunning;

            /// <summary>
            /// Window whose dispatcher shows the prompts and whose view model gets the status text.
            /// </summary>
            public MainWindow2 OwnerWindow;

            /// <summary>
            /// Compares library names only; for example a LibInfo named as TargetLibName matches
            /// whatever else it holds.
            /// </summary>
            internal bool MatchesLibName(LibTools.LibInfo info)
            {
                return info.LibName == TargetLibName;
            }

            internal bool MatchesSharedLib(sharedlibinfoR info)
            {
                // A shared library matches only when both its LibName equals RequestedName and its
                // contact equals ContactName.
                return info.LibName == RequestedName && info._contactname == ContactName;
            }

            [AsyncStateMachine(typeof(ImportRunner))]
            internal Task ImportArchiveAsync()
            {
                // The runner is a struct copy holding a reference to this context, so field
                // changes made by the import are seen by the caller.
                ImportRunner runner = default(ImportRunner);
                runner.Context = this;
                runner.Builder = AsyncTaskMethodBuilder.Create();
                runner.State = -1;
                // Start runs MoveNext at once until the first await that is not complete, then
                // returns the builder's task.
                runner.Builder.Start(ref runner);
                return runner.Builder.Task;
            }

            [StructLayout(LayoutKind.Auto)]
            internal struct ImportRunner : IAsyncStateMachine
            {
                /// <summary>
                /// 0 while suspended on the short delay, 1 on the first prompt, 2 on the retry
                /// prompt; -1 running, -2 finished.
                /// </summary>
                public int State;

                public AsyncTaskMethodBuilder Builder;

                public LibDownloadContext Context;

                /// <summary>
                /// First password dialog; it carries the context and returns the typed text in
                /// Password.
                /// </summary>
                private PasswordPrompt Prompt;

                /// <summary>
                /// Full path of the extraction folder, kept across all three attempts so each can
                /// clear it.
                /// </summary>
                private string ExtractPath;

                private PasswordRetryPrompt RetryPrompt;

                private TaskAwaiter Awaiter;

                void IAsyncStateMachine.MoveNext()
                {
                    int state = this.State;
                    try
                    {
                        // Starts as default and is filled from the Awaiter field only on a resume.
                        TaskAwaiter awaiter = default(TaskAwaiter);
                        int phase;
                        // Each resume state maps to the phase after its await: 0 to 1, 1 to 2, 2
                        // to 3; any other state starts at phase 0. Phases run 0 to 3 in order,
                        // ending in 4 for success or 5 for giving up; for example a wrong derived
                        // password, a wrong typed one and a right retry go 0, 1, 2, 3, 4.
                        switch (state)
                        {
                            case 0:
                                awaiter = this.Awaiter;
                                this.Awaiter = default(TaskAwaiter);
                                this.State = -1;
                                phase = 1;
                                break;
                            case 1:
                                awaiter = this.Awaiter;
                                this.Awaiter = default(TaskAwaiter);
                                this.State = -1;
                                phase = 2;
                                break;
                            case 2:
                                awaiter = this.Awaiter;
                                this.Awaiter = default(TaskAwaiter);
                                this.State = -1;
                                phase = 3;
                                break;
                            default:
                                phase = 0;
                                break;
                        }

                        if (phase == 0)
                        {
                            // Status text is set before any disk work so it shows during the first
                            // extraction.
                            Context.OwnerWindow.ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694679862) + Environment.NewLine + StringDecoder.GetString(-694679830) + Context.LibraryName + StringDecoder.GetString(-694679929);
                            // The folder path is IndexFolder, then a fixed string from the string
                            // table, then LibraryName.
                            ExtractPath = Settings.Default.IndexFolder + StringDecoder.GetString(-694652061) + Context.LibraryName;
                            bool badPassword = false;
                            try
                            {
                                // Any earlier folder is removed and recreated so no files from an
                                // earlier import remain beside the new ones.
                                if (Directory.Exists(ExtractPath))
                                {
                                    DeleteFolderSafe(ExtractPath);
                                }

                                Directory.CreateDirectory(ExtractPath);
                                using (ZipFile zip = ZipFile.Read(Context.ArchivePath))
                                {
                                    // The first password is RequestedName followed by a fixed
                                    // suffix from the string table; the typed passwords later get
                                    // the same suffix.
                                    zip.Password = Context.RequestedName + StringDecoder.GetString(-694653191);
                                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                                    ExtractInsideFolder(zip, ExtractPath);
                                }
                            }
                            catch (BadPasswordException)
                            {
                                badPassword = true;
                            }

                            if (!badPassword)
                            {
                                phase = 4;
                            }
                            else
                            {
                                Prompt = new PasswordPrompt();
                                Prompt.Context = Context;
                                // A 10 ms delay is awaited before the prompt; when it completes at
                                // once the code falls through to phase 1 on the same call.
                                awaiter = Task.Delay(10).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    this.State = 0;
                                    this.Awaiter = awaiter;
                                    this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                phase = 1;
                            }
                        }

                        if (phase == 1)
                        {
                            awaiter.GetResult();
                            // Marks the import as not running while the user is asked.
                            Context.IsImportRunning = false;
                            // Password starts empty so a blank or whitespace answer is read as
                            // cancel in phase 2.
                            Prompt.Password = string.Empty;
                            // Dispatcher.Invoke runs PromptPasswordAsync on the UI thread and
                            // returns its Task, which is then awaited here.
                            awaiter = Context.OwnerWindow.Dispatcher.Invoke(new Func<Task>(Prompt.PromptPasswordAsync)).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                this.State = 1;
                                this.Awaiter = awaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            phase = 2;
                        }

                        if (phase == 2)
                        {
                            awaiter.GetResult();
                            // Cancel path: a message, the archive deleted and the folder removed,
                            // then phase 5 ends without touching IsImportRunning.
                            if (string.IsNullOrWhiteSpace(Prompt.Password))
                            {
                                MessageBox.Show(StringDecoder.GetString(-694679947));
                                File.Delete(Context.ArchivePath);
                                DeleteFolderSafe(ExtractPath);
                                phase = 5;
                            }
                            else
                            {
                                // Same extraction as phase 0, but with the typed password plus the
                                // suffix.
                                bool badPassword = false;
                                try
                                {
                                    if (Directory.Exists(ExtractPath))
                                    {
                                        DeleteFolderSafe(ExtractPath);
                                    }
                                    Directory.CreateDirectory(ExtractPath);
                                    using (ZipFile zip = ZipFile.Read(Context.ArchivePath))
                                    {
                                        zip.Password = Prompt.Password + StringDecoder.GetString(-694653191);
                                        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                                        ExtractInsideFolder(zip, ExtractPath);
                                    }
                                }
                                catch (BadPasswordException)
                                {
                                    badPassword = true;
                                }

                                if (!badPassword)
                                {
                                    // The first prompt is released once its password worked.
                                    Prompt = null;
                                    phase = 4;
                                }
                                else
                                {
                                    // The second prompt receives the first prompt as its payload.
                                    // Its answer comes back in RetryPrompt.Password, which starts
                                    // empty so an untouched dialog counts as cancel.
                                    RetryPrompt = new PasswordRetryPrompt();
                                    RetryPrompt.FirstPrompt = Prompt;
                                    RetryPrompt.Password = string.Empty;
                                    awaiter = Context.OwnerWindow.Dispatcher.Invoke(new Func<Task>(RetryPrompt.RunAsync)).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        this.State = 2;
                                        this.Awaiter = awaiter;
                                        this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                    phase = 3;
                                }
                            }
                        }

                        if (phase == 3)
                        {
                            // Rethrows any exception from the retry dialog before its answer is
                            // read.
                            awaiter.GetResult();
                            // A non-blank retry answer gets one last attempt; there is no further
                            // prompt after it.
                            if (!string.IsNullOrWhiteSpace(RetryPrompt.Password))
                            {
                                try
                                {
                                    if (Directory.Exists(ExtractPath))
                                    {
                                        DeleteFolderSafe(ExtractPath);
                                    }
                                    Directory.CreateDirectory(ExtractPath);
                                    using (ZipFile zip = ZipFile.Read(Context.ArchivePath))
                                    {
                                        zip.Password = RetryPrompt.Password + StringDecoder.GetString(-694653191);
                                        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                                        ExtractInsideFolder(zip, ExtractPath);
                                    }
                                    RetryPrompt = null;
                                    Prompt = null;
                                    phase = 4;
                                }
                                catch (BadPasswordException ex)
                                {
                                    // A third wrong password shows the exception text and a
                                    // message from the string table, then removes both the folder
                                    // and the archive.
                                    MessageBox.Show(ex.Message);
                                    MessageBox.Show(StringDecoder.GetString(-694679874));
                                    DeleteFolderSafe(ExtractPath);
                                    File.Delete(Context.ArchivePath);
                                    phase = 5;
                                }
                            }
                            else
                            {
                                // A blank retry answer is handled like the first cancel: message,
                                // archive and folder removed.
                                MessageBox.Show(StringDecoder.GetString(-694679947));
                                File.Delete(Context.ArchivePath);
                                DeleteFolderSafe(ExtractPath);
                                phase = 5;
                            }
                        }

                        // Success: final status text and IsImportRunning set to true; phase 5
                        // skips this and ends without further change.
                        if (phase == 4)
                        {
                            Context.OwnerWindow.ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694680026);
                            Context.IsImportRunning = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        State = -2;
                        Builder.SetException(ex);
                        return;
                    }
                    State = -2;
                    Builder.SetResult();
                }

                /// <summary>
                /// Checks each entry's full target path before extracting it. For folder
                /// C:\idx\Lib, entry ..\x.txt resolves to C:\idx\x.txt, which does not start with
                /// C:\idx\Lib\ and throws IOException. The added trailing separator keeps
                /// C:\idx\Lib2\a from passing the check. Entries are checked one at a time, so
                /// those before a rejected entry are already extracted.
                /// </summary>
                private static void ExtractInsideFolder(ZipFile zip, string folder)
                {
                    string baseFull = Path.GetFullPath(folder);
                    if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        baseFull += Path.DirectorySeparatorChar;
                    }
                    foreach (ZipEntry entry in zip)
                    {
                        string target = Path.GetFullPath(Path.Combine(folder, entry.FileName));
                        if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Archive entry lies outside the extraction folder: " + entry.FileName);
                        }
                        // Existing files are overwritten without asking, though the callers have
                        // just recreated the folder.
                        entry.Extract(folder, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    Builder.SetStateMachine(stateMachine);
                }
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct ManagedLibraryClickStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// -1 at start, set by OnManagedLibraryClick before Start.
            /// </summary>
            public int State;

            public AsyncVoidMethodBuilder Builder;

            public RoutedEventArgs ClickArgs;

            public MainWindow2 Owner;

            /// <summary>
            /// Kept in a field so the library survives across awaits.
            /// </summary>
            private LibraryEntry Library;

            /// <summary>
            /// Holds a pending dialog-result awaiter while suspended.
            /// </summary>
            private TaskAwaiter<MessageDialogResult> ResultAwaiter;

            /// <summary>
            /// Holds a pending bool awaiter while suspended.
            /// </summary>
            private TaskAwaiter<bool> BoolAwaiter;
        }

        [AsyncStateMachine(typeof(LoadRemainingResultsStateMachine))]
        private Task LoadRemainingResultsAsync()
        {
            LoadRemainingResultsStateMachine stateMachine = default(LoadRemainingResultsStateMachine);
            stateMachine.Owner = this;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            // MoveNext runs synchronously up to the background fill; the returned task completes
            // after the hits and status are set.
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// The exit of the program once its window closed: keeps the pedias, the index, the queue,
        /// the selected libraries and the startup entry, then shuts the application down.
        /// </summary>
        [AsyncStateMachine(typeof(QueueSaveAndExit))]
        private void OnWindowClosed(object sender, EventArgs e)
        {
            // The exit begins inside the Closed handler; the handler returns at the first
            // incomplete await and the rest runs on resumption.
            QueueSaveAndExit stateMachine = default(QueueSaveAndExit);
            stateMachine.Owner = this;
            stateMachine.Builder = AsyncVoidMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        [AsyncStateMachine(typeof(OpenDocumentStateMachine))]
        private void OnOpenDocumentClick(object sender, RoutedEventArgs e)
        {
            // The selection is read only when MoveNext runs, which happens at once inside Start.
            OpenDocumentStateMachine stateMachine = default(OpenDocumentStateMachine);
            stateMachine.Owner = this;
            stateMachine.Builder = AsyncVoidMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        [AsyncStateMachine(typeof(ReloadStopListsStateMachine))]
        private Task ReloadStopListsAsync()
        {
            ReloadStopListsStateMachine stateMachine = default(ReloadStopListsStateMachine);
            stateMachine.Owner = this;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(SaveIndexStateMachine))]
        private static Task SaveIndexInBackgroundAsync()
        {
            SaveIndexStateMachine stateMachine = default(SaveIndexStateMachine);
            // Uses the static Instance window, since this method has no window of its own.
            stateMachine.Owner = Instance;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(LeaveSharedPediaStateMachine))]
        private void OnLeaveSharedPediaClick(object sender, RoutedEventArgs e)
        {
            LeaveSharedPediaStateMachine stateMachine = default(LeaveSharedPediaStateMachine);
            stateMachine.Owner = this;
            // The click arguments are copied in so MoveNext can find the clicked list item.
            stateMachine.ClickArgs = e;
            stateMachine.Builder = AsyncVoidMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        [AsyncStateMachine(typeof(ManagedLibraryClickStateMachine))]
        private void OnManagedLibraryClick(object sender, RoutedEventArgs e)
        {
            ManagedLibraryClickStateMachine stateMachine = default(ManagedLibraryClickStateMachine);
            stateMachine.Owner = this;
            // The click arguments are copied in before Start runs the first step.
            stateMachine.ClickArgs = e;
            stateMachine.Builder = AsyncVoidMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Keeps the pedias on disk and stops the indexers before the program exits.
        /// </summary>
        private async Task SavePediasAndShutdownAsync()
        {
            // The pedias are synced fully before ShutdownAsync begins; an exception from the sync
            // skips the shutdown and faults this task.
            await SyncPediaFilesAsync();
            await ShutdownAsync();
        }

        /// <summary>
        /// Shows the user's stop words of the ignore file in the settings.
        /// </summary>
        private void ShowUserStopWords()
        {
            // One entry per line; an empty UserStopWords gives an empty string.
            ViewModel.StopWords = string.Join(Environment.NewLine, UserStopWords);
        }

        /// <summary>
        /// Shows the user's stop labels of the ignore file in the settings.
        /// </summary>
        private void ShowUserStopLabels()
        {
            // One entry per line, shown after the labels were reread; an empty list gives an empty
            // string.
            ViewModel.StopLabels = string.Join(Environment.NewLine, UserStopLabels);
        }
    }
}
