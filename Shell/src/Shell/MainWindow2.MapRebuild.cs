/*
 * Runs several actions of MainWindow2 as hand-written async state machines: a click on a library
 * list item, sharing the map, deleting the selected pedia, and building the result map. Each step
 * that awaits an unfinished task stores the awaiter in a field, records a state number and
 * returns; MoveNext later switches on that number to take the result and carry on. Helper methods
 * return false when they have suspended the machine, so MoveNext returns at once without
 * completing the builder, and true when it may finish. An exception that escapes a step sets State
 * to -2 and is handed to the builder. Small helper classes hold values and predicates used over
 * libraries, shared libraries and results.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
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
using System.Windows.Media;

namespace Shell
{
    public sealed partial class MainWindow2 : MetroWindow
    {
        private partial struct ManagedLibraryClickStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Runs one step of the library-item click. States 0 and 1 resume after an information
            /// message, 2 after the two-button prompt, and 3 after the library load; any other
            /// value runs HandleClick from the start. Each resumed case clears its awaiter and sets
            /// State to -1 before GetResult, so an exception from the awaited task lands in the
            /// catch and faults the builder.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    switch (State)
                    {
                        case 0:
                        case 1:
                            ResumeMessage();
                            break;
                        case 2:
                            // State 2 is the prompt shown when the session role is below 2. Only
                            // the affirmative button starts the process named by the decoded
                            // string, the same as the synchronous path in HandleClick.
                            if (ResumeMessage() == MessageDialogResult.Affirmative)
                            {
                                Process.Start(StringDecoder.GetString(-694654552));
                            }

                            break;
                        case 3:
                        {
                            // The load's bool is read only so that a failure is rethrown; Library
                            // is cleared afterwards in every non-throwing case.
                            TaskAwaiter<bool> loadAwaiter = BoolAwaiter;
                            BoolAwaiter = default(TaskAwaiter<bool>);
                            State = -1;
                            loadAwaiter.GetResult();
                            Library = null;
                            break;
                        }
                        default:
                            // HandleClick returns false once it has registered a continuation;
                            // returning here leaves the builder incomplete until MoveNext is
                            // called again.
                            if (!HandleClick())
                            {
                                return;
                            }

                            break;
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
            /// Finds the ListBoxItem under the click by walking up the visual tree from the
            /// original source and takes its content as the library. It then checks, in order, that
            /// the app is online, that a session exists and that the role is at least 2. The first
            /// failing check shows a dialog, and passing all three loads the library by name.
            /// Returns true when the machine may complete now and false when it is suspended on a
            /// dialog or the load.
            /// </summary>
            private bool HandleClick()
            {
                DependencyObject element = (DependencyObject)ClickArgs.OriginalSource;
                // A click outside any item climbs to the tree root without finding one, so element
                // becomes null and the method ends without showing a dialog.
                while (element != null && !(element is ListBoxItem))
                {
                    element = VisualTreeHelper.GetParent(element);
                }

                if (element == null)
                {
                    return true;
                }

                ListBoxItem listBoxItem = (ListBoxItem)element;
                Library = (global::LibraryEntry)listBoxItem.Content;
                // The offline and missing-session cases suspend under states 0 and 1, and their
                // resume path ignores the dialog's result.
                if (!Utils.isOnline)
                {
                    return ShowMessage(0, StringDecoder.GetString(-694677687), StringDecoder.GetString(-694672140));
                }

                if (Allanex.Client.SelraNix.SessionInfo == null)
                {
                    return ShowMessage(1, StringDecoder.GetString(-694672208), StringDecoder.GetString(-694672294));
                }

                // Worked case: role_allanex_id 1 shows the two-button prompt, while a role of 2 or
                // higher skips it and goes straight to the load.
                if (Allanex.Client.SelraNix.SessionInfo.role_allanex_id < 2)
                {
                    MetroDialogSettings metroDialogSettings = new MetroDialogSettings
                    {
                        AffirmativeButtonText = StringDecoder.GetString(-694654965),
                        AnimateShow = true,
                        NegativeButtonText = StringDecoder.GetString(-694654942),
                        ColorScheme = MetroDialogColorScheme.Accented
                    };
                    TaskAwaiter<MessageDialogResult> awaiter = DialogManager.ShowMessageAsync(Owner, StringDecoder.GetString(-694671912), StringDecoder.GetString(-694671923), MessageDialogStyle.AffirmativeAndNegative, metroDialogSettings).GetAwaiter();
                    if (!awaiter.IsCompleted)
                    {
                        State = 2;
                        ResultAwaiter = awaiter;
                        Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                        return false;
                    }

                    // The dialog finished synchronously, so the affirmative check from state 2
                    // runs here without suspending.
                    if (awaiter.GetResult() == MessageDialogResult.Affirmative)
                    {
                        Process.Start(StringDecoder.GetString(-694654552));
                    }

                    return true;
                }

                // The load is awaited as state 3. A false result is not told apart from true here.
                TaskAwaiter<bool> loadAwaiter = Owner.LoadLibraryAsync(Library.Name).GetAwaiter();
                if (!loadAwaiter.IsCompleted)
                {
                    State = 3;
                    BoolAwaiter = loadAwaiter;
                    Builder.AwaitUnsafeOnCompleted(ref loadAwaiter, ref this);
                    return false;
                }

                loadAwaiter.GetResult();
                Library = null;
                return true;
            }

            /// <summary>
            /// Shows a single-button message. If it has not closed yet, the machine suspends under
            /// the given state number, which tells MoveNext which case to resume in. The caller
            /// must return this false straight up so that nothing runs after the continuation is
            /// registered.
            /// </summary>
            private bool ShowMessage(int state, string title, string message)
            {
                TaskAwaiter<MessageDialogResult> awaiter = DialogManager.ShowMessageAsync(Owner, title, message).GetAwaiter();
                if (awaiter.IsCompleted)
                {
                    awaiter.GetResult();
                    return true;
                }

                State = state;
                ResultAwaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return false;
            }

            /// <summary>
            /// Shared resume step for states 0 to 2. The awaiter field and State are reset before
            /// GetResult, so a rethrown exception leaves no stale awaiter behind.
            /// </summary>
            private MessageDialogResult ResumeMessage()
            {
                TaskAwaiter<MessageDialogResult> awaiter = ResultAwaiter;
                ResultAwaiter = default(TaskAwaiter<MessageDialogResult>);
                State = -1;
                return awaiter.GetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Hands the boxed machine to the builder, as the IAsyncStateMachine contract
                // requires.
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds a predicate for finding the shared library that matches TargetLibInfo. Both
        /// LibName and _contactemail must be equal, so two shared libraries with the same name but
        /// different _contactemail values do not match.
        /// </summary>
        private sealed class LibInfoMatcher
        {
            public LibTools.LibInfo TargetLibInfo;

            public LibInfoMatcher()
            {
            }

            internal bool IsMatch(sharedlibinfoR sharedLib) => sharedLib.LibName == TargetLibInfo.LibName && sharedLib._contactemail == TargetLibInfo._contactemail;
        }

        /// <summary>
        /// Runs the share-map click. The map is uploaded only when resultItems holds more than one
        /// entry; otherwise the machine completes at once. An exception passed to SetException on
        /// this async-void builder is raised on the captured synchronization context and is not
        /// returned to the caller.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ShareMapStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncVoidMethodBuilder Builder;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    TaskAwaiter awaiter;
                    // State 0 means the upload was pending. GetResult rethrows an upload failure
                    // into the catch.
                    if (State == 0)
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        State = -1;
                        awaiter.GetResult();
                    }
                    else if (resultItems.Count > 1)
                    {
                        // Worked case: with 0 or 1 result item nothing is uploaded. With 2 or
                        // more, UploadMapAsync(false, null) runs and may suspend as state 0.
                        awaiter = MapFileManager.UploadMapAsync(false, null).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            pendingAwaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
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

        /// <summary>
        /// Holds the result list built by FillResults together with the time it took, so a caller
        /// can run FillResults and then read both fields.
        /// </summary>
        private sealed class RemainingResults
        {
            public List<LibTools.ResultItem> Results;

            public long Elapsed;

            public RemainingResults()
            {
            }

            internal void FillResults()
            {
                // Elapsed is passed by reference and receives the milliseconds the fill
                // took.
                Results = LibTools.FillUpResultsLists(ref Elapsed);
            }
        }

        /// <summary>
        /// Runs the delete-pedia click. The first pedia in AllanexPedias is never deleted: when it
        /// is selected, the machine finishes without a dialog. Otherwise the user is asked to
        /// confirm, and any answer other than Negative goes on to DeleteSelectedPedia, which may
        /// suspend in states 1 to 3.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DeletePediaStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncVoidMethodBuilder Builder;

            public MainWindow2 View;

            /// <summary>
            /// The pedia being deleted. It is kept across suspensions because the view's selection
            /// is reset to the first pedia partway through.
            /// </summary>
            private AllanexPedia selectedPedia;

            private TaskAwaiter<MessageDialogResult> confirmAwaiter;

            /// <summary>
            /// Shared by states 1, 2 and 3; the value of State shows which one is pending.
            /// </summary>
            private TaskAwaiter pediaAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    // States 1 to 3 belong to DeleteSelectedPedia, so a resume goes straight back
                    // into it.
                    if (State >= 1 && State <= 3)
                    {
                        if (!DeleteSelectedPedia())
                        {
                            return;
                        }
                    }
                    else if (State == 0 || View.ViewModel.SelectedAllanexPedia != View.ViewModel.AllanexPedias[0])
                    {
                        TaskAwaiter<MessageDialogResult> awaiter;
                        // State 0 resumes the confirmation. The first-pedia check is not repeated,
                        // because the prompt has already been shown.
                        if (State == 0)
                        {
                            awaiter = confirmAwaiter;
                            confirmAwaiter = default(TaskAwaiter<MessageDialogResult>);
                            State = -1;
                        }
                        else
                        {
                            // The message is a decoded prefix followed by the pedia's name.
                            awaiter = DialogManager.ShowMessageAsync(View, StringDecoder.GetString(-694673205), StringDecoder.GetString(-694673184) + View.ViewModel.SelectedAllanexPedia.Name, MessageDialogStyle.AffirmativeAndNegative).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                confirmAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }

                        // Any result other than Negative counts as consent and starts the
                        // deletion.
                        if (awaiter.GetResult() != MessageDialogResult.Negative && !DeleteSelectedPedia())
                        {
                            return;
                        }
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
            /// Deletes the selected pedia in four steps. First it undoes its sharing through the
            /// view: an unshare when this user owns it, or removal of this user from its share
            /// list. It then deletes the local file, removes the pedia from the view model and
            /// selects the first pedia. For shared pedias it finally reloads the shared lists. Each
            /// await goes through AwaitPedia with its own state number, and the method returns
            /// false when suspended.
            /// </summary>
            private bool DeleteSelectedPedia()
            {
                try
                {
                    if (State == 1 || State == 2 || State == 3)
                    {
                        // A resume from state 1 or 2 falls through to the file delete below. A
                        // resume from state 3 is the final reload, so only the cleanup remains.
                        int resumedState = State;
                        TaskAwaiter awaiter = pediaAwaiter;
                        pediaAwaiter = default(TaskAwaiter);
                        State = -1;
                        awaiter.GetResult();
                        if (resumedState == 3)
                        {
                            selectedPedia = null;
                            return true;
                        }
                    }
                    else
                    {
                        // If two pedias share the selected name and owner, SingleOrDefault throws,
                        // and the outer catch then only sets the decoded status text.
                        selectedPedia = View.ViewModel.AllanexPedias.SingleOrDefault(View.IsSelectedPedia);
                        // When no pedia matches, nothing is deleted and the machine completes.
                        if (selectedPedia == null)
                        {
                            return true;
                        }

                        // The owner unshares the pedia for everyone (state 1). A user it is only
                        // shared with removes just their own entry (state 2). An unshared pedia
                        // needs neither call.
                        if (selectedPedia.IsShared && selectedPedia.Owner == ownerName)
                        {
                            if (!AwaitPedia(View.UnsharePediaAsync(selectedPedia), 1))
                            {
                                return false;
                            }
                        }
                        else if (selectedPedia.IsShared && selectedPedia.SharedWith.Contains(ownerName))
                        {
                            if (!AwaitPedia(View.RemovePediaShareForUserAsync(selectedPedia, ownerName), 2))
                            {
                                return false;
                            }
                        }
                    }

                    try
                    {
                        // The file name is built from decoded parts with the owner and the name
                        // between them, under DataFolder. Any failure to delete, such as a missing
                        // file, is ignored so that the in-memory removal still happens.
                        File.Delete(Path.Combine(DataFolder, StringDecoder.GetString(-694673277) + selectedPedia.Owner + StringDecoder.GetString(-694673226) + selectedPedia.Name + StringDecoder.GetString(-694673218)));
                    }
                    catch
                    {
                    }

                    // The list is cleared on the pedia that is still selected, before
                    // selectedPedia is removed from AllanexPedias.
                    View.ViewModel.SelectedAllanexPedia.NogglepediaList.Clear();
                    View.ViewModel.AllanexPedias.Remove(selectedPedia);
                    // The first pedia becomes the selection. It is the entry this machine never
                    // deletes.
                    View.ViewModel.SelectedAllanexPedia = View.ViewModel.AllanexPedias[0];
                    // Only shared pedias trigger a reload of the shared lists, awaited as state 3.
                    if (selectedPedia.IsShared && !AwaitPedia(View.LoadSharedPediaListsAsync(true), 3))
                    {
                        return false;
                    }

                    selectedPedia = null;
                }
                catch
                {
                    // Any exception in these steps, including one from a resumed await, stops here
                    // and is shown only as the decoded status text. The method then returns true,
                    // so the machine completes normally.
                    View.ViewModel.StatusInfoRight = StringDecoder.GetString(-694673235);
                }

                return true;
            }

            /// <summary>
            /// If the task has already finished, this rethrows any failure and returns true.
            /// Otherwise it stores the awaiter under the given state (1 to 3) and returns false, so
            /// each caller up the chain returns without doing more work.
            /// </summary>
            private bool AwaitPedia(Task task, int state)
            {
                TaskAwaiter awaiter = task.GetAwaiter();
                if (awaiter.IsCompleted)
                {
                    awaiter.GetResult();
                    return true;
                }

                State = state;
                pediaAwaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return false;
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds a result item together with its index and the hosting window.
        /// </summary>
        private sealed class PreviewSelection
        {
            public LibTools.ResultItem Item;

            public int Index;

            public MainWindow2 Host;

            public PreviewSelection()
            {
            }
        }

        /// <summary>
        /// Runs BuildMapAsync. It first makes sure all results are loaded, then decides which
        /// confirmations to ask for. There are none when there are no results, only the query check
        /// above 100 results, and a count confirmation followed by the query check for 1 to 100.
        /// After consent it shows a progress dialog and runs the map rebuild on the thread pool.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BuildMapStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder<bool> Builder;

            public MainWindow2 Window;

            /// <summary>
            /// The web window's visibility before the first confirmation, restored if the user
            /// declines it.
            /// </summary>
            private bool wasWebWindowVisible;

            /// <summary>
            /// The web window's visibility before the second confirmation, restored if the user
            /// declines that one.
            /// </summary>
            private bool wasWebWindowVisibleRetry;

            /// <summary>
            /// Context shared with the rebuild task. It carries the window, the dialog controller,
            /// the cancellation token and the progress reporter.
            /// </summary>
            private MapBuildContext context;

            private TaskAwaiter pendingAwaiter;

            private TaskAwaiter<MessageDialogResult> dialogAwaiter;

            /// <summary>
            /// A second reference to context that receives the dialog controller across the state-3
            /// suspension. It is cleared right after use.
            /// </summary>
            private MapBuildContext progressContext;

            private TaskAwaiter<ProgressDialogController> progressAwaiter;

            /// <summary>
            /// The exception from a cancelled or failed rebuild, held while the dialog closes. The
            /// task's result is then false and the exception is not rethrown.
            /// </summary>
            private object caughtException;

            /// <summary>
            /// 0 means the rebuild succeeded, 1 that it was cancelled, and 2 any other exception.
            /// It selects state 5 or 6 while the dialog closes.
            /// </summary>
            private int failureKind;

            private TaskAwaiter<bool> rebuildAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                bool result;
                try
                {
                    // Each case resumes one suspension: 0 after loading the remaining results, 1
                    // and 2 after the confirmations, 3 after the progress dialog opened, 4 after
                    // the rebuild, and 5 and 6 after the dialog closed following a cancellation or
                    // a failure.
                    switch (State)
                    {
                        case 0:
                            ResumePending();
                            if (!CheckResultCount(out result))
                            {
                                return;
                            }

                            break;
                        case 1:
                            if (!AfterFirstConfirm(ResumeDialog(), out result))
                            {
                                return;
                            }

                            break;
                        case 2:
                            if (!AfterSecondConfirm(ResumeDialog(), out result))
                            {
                                return;
                            }

                            break;
                        case 3:
                        {
                            TaskAwaiter<ProgressDialogController> awaiter = progressAwaiter;
                            progressAwaiter = default(TaskAwaiter<ProgressDialogController>);
                            State = -1;
                            if (!StartRebuild(awaiter.GetResult(), out result))
                            {
                                return;
                            }

                            break;
                        }
                        case 4:
                            if (!RunRebuild(out result))
                            {
                                return;
                            }

                            break;
                        case 5:
                        case 6:
                            ResumePending();
                            // Both failure kinds end with false once the dialog has closed.
                            result = false;
                            break;
                        default:
                            context = new MapBuildContext();
                            context.Window = Window;
                            // Remaining results are loaded only when the two document counts differ.
                            // Otherwise the count check runs at once.
                            if (LibTools.LoadedDocsIncludingDoubles != LibTools.CentralresulthitsCount())
                            {
                                // If loading is still running, it is awaited as state 0, and case
                                // 0 then continues with the count check.
                                TaskAwaiter remainingAwaiter = Window.LoadRemainingResultsAsync().GetAwaiter();
                                if (!remainingAwaiter.IsCompleted)
                                {
                                    State = 0;
                                    pendingAwaiter = remainingAwaiter;
                                    Builder.AwaitUnsafeOnCompleted(ref remainingAwaiter, ref this);
                                    return;
                                }

                                remainingAwaiter.GetResult();
                            }

                            if (!CheckResultCount(out result))
                            {
                                return;
                            }

                            break;
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Builder.SetResult(result);
            }

            /// <summary>
            /// Worked cases: 0 results ends with false and no dialog. 150 results skips the count
            /// prompt and goes to CheckQuery. 40 results hides the web window and asks first.
            /// result stays false unless the rebuild later succeeds.
            /// </summary>
            private bool CheckResultCount(out bool result)
            {
                result = false;
                int count = Window.SearchResults.Count();
                if (count <= 0)
                {
                    return true;
                }

                if (count > 100)
                {
                    return CheckQuery(out result);
                }

                wasWebWindowVisible = Window.ViewModel.IsWebWindowVisible;
                // The web window is hidden while the dialog is up. Its old visibility is saved so
                // that a decline can restore it.
                Window.ViewModel.IsWebWindowVisible = false;
                TaskAwaiter<MessageDialogResult> awaiter = DialogManager.ShowMessageAsync(Window, StringDecoder.GetString(-694669850), StringDecoder.GetString(-694669942), MessageDialogStyle.AffirmativeAndNegative).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    State = 1;
                    dialogAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return false;
                }

                return AfterFirstConfirm(awaiter.GetResult(), out result);
            }

            /// <summary>
            /// Declining restores the web window and finishes with false. Accepting moves on to the
            /// query check, and the web window stays hidden.
            /// </summary>
            private bool AfterFirstConfirm(MessageDialogResult answer, out bool result)
            {
                if (answer == MessageDialogResult.Negative)
                {
                    Window.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
                    result = false;
                    return true;
                }

                return CheckQuery(out result);
            }

            /// <summary>
            /// Compares LastQuery with two decoded strings. When the query is not equal to the
            /// first and does not contain the second, the progress dialog follows directly;
            /// otherwise a second confirmation is asked.
            /// </summary>
            private bool CheckQuery(out bool result)
            {
                result = false;
                string query = LastQuery;
                if (!(query == StringDecoder.GetString(-694680993)) && !query.Contains(StringDecoder.GetString(-694681017)))
                {
                    return ShowProgress(out result);
                }

                // Saved separately because the first confirmation may have been skipped. If it was
                // shown and accepted, the window is already hidden, so this stores false and a
                // decline keeps the window hidden.
                wasWebWindowVisibleRetry = Window.ViewModel.IsWebWindowVisible;
                Window.ViewModel.IsWebWindowVisible = false;
                TaskAwaiter<MessageDialogResult> awaiter = DialogManager.ShowMessageAsync(Window, StringDecoder.GetString(-694669850), StringDecoder.GetString(-694670637), MessageDialogStyle.AffirmativeAndNegative).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    State = 2;
                    dialogAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return false;
                }

                return AfterSecondConfirm(awaiter.GetResult(), out result);
            }

            private bool AfterSecondConfirm(MessageDialogResult answer, out bool result)
            {
                if (answer == MessageDialogResult.Negative)
                {
                    Window.ViewModel.IsWebWindowVisible = wasWebWindowVisibleRetry;
                    result = false;
                    return true;
                }

                return ShowProgress(out result);
            }

            private bool ShowProgress(out bool result)
            {
                result = false;
                // progressContext holds the same object as context across the await.
                // MapBuildContext is a reference type (progressContext is assigned null below), so
                // setting the controller through it also sets context.DialogController.
                progressContext = context;
                TaskAwaiter<ProgressDialogController> awaiter = DialogManager.ShowProgressAsync(Window, StringDecoder.GetString(-694670833), StringDecoder.GetString(-694670382)).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    State = 3;
                    progressAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return false;
                }

                return StartRebuild(awaiter.GetResult(), out result);
            }

            private bool StartRebuild(ProgressDialogController controller, out bool result)
            {
                progressContext.DialogController = controller;
                progressContext = null;
                context.DialogController.SetIndeterminate();
                // The source is stored on the window so that other code can cancel the rebuild.
                // Each build replaces the previous source with a new one.
                Window.rebuildCancellation = new CancellationTokenSource();
                context.CancelToken = Window.rebuildCancellation.Token;
                // Progress<string> posts SetStatus calls to the synchronization context that is
                // current when it is created here. Reports from the pool thread therefore reach
                // the window on that context.
                context.ProgressReporter = new Progress<string>(Window.SetStatus);
                // Reset before RunRebuild, which reads failureKind to tell success from failure.
                failureKind = 0;
                return RunRebuild(out result);
            }

            /// <summary>
            /// Runs context.RebuildAllanexMapAsync through Task.Run and waits on it as state 4.
            /// GetResult sits inside the try both on the direct path and on the resume path, so a
            /// cancellation or other exception is caught here and does not fault the builder.
            /// </summary>
            private bool RunRebuild(out bool result)
            {
                result = false;
                try
                {
                    TaskAwaiter<bool> awaiter;
                    if (State == 4)
                    {
                        awaiter = rebuildAwaiter;
                        rebuildAwaiter = default(TaskAwaiter<bool>);
                        State = -1;
                    }
                    else
                    {
                        awaiter = Task.Run<bool>(context.RebuildAllanexMapAsync).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 4;
                            rebuildAwaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return false;
                        }
                    }

                    // The task's bool value is not examined. Finishing without an exception is
                    // what makes the result true.
                    awaiter.GetResult();
                }
                catch (OperationCanceledException ex)
                {
                    caughtException = ex;
                    failureKind = 1;
                }
                catch (Exception error)
                {
                    caughtException = error;
                    failureKind = 2;
                }

                // On success, result becomes true and the progress dialog is not closed in this
                // method.
                if (failureKind != 1 && failureKind != 2)
                {
                    caughtException = null;
                    result = true;
                    return true;
                }

                // On failure the progress dialog is closed before the machine finishes, and result
                // stays false.
                TaskAwaiter closeAwaiter = context.DialogController.CloseAsync().GetAwaiter();
                if (!closeAwaiter.IsCompleted)
                {
                    // Worked case: a cancellation gives failureKind 1 and state 5, and any other
                    // exception gives state 6. Both resume to the same false result.
                    State = failureKind == 1 ? 5 : 6;
                    pendingAwaiter = closeAwaiter;
                    Builder.AwaitUnsafeOnCompleted(ref closeAwaiter, ref this);
                    return false;
                }

                closeAwaiter.GetResult();
                return true;
            }

            /// <summary>
            /// Shared resume step for the plain Task awaits in states 0, 5 and 6.
            /// </summary>
            private void ResumePending()
            {
                TaskAwaiter awaiter = pendingAwaiter;
                pendingAwaiter = default(TaskAwaiter);
                State = -1;
                awaiter.GetResult();
            }

            /// <summary>
            /// Resume step for the two confirmation dialogs (states 1 and 2). It returns the button
            /// the user chose.
            /// </summary>
            private MessageDialogResult ResumeDialog()
            {
                TaskAwaiter<MessageDialogResult> awaiter = dialogAwaiter;
                dialogAwaiter = default(TaskAwaiter<MessageDialogResult>);
                State = -1;
                return awaiter.GetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds predicates that match a LibInfo to Library by name and description. Both methods
        /// apply the same test.
        /// </summary>
        private sealed class LibLookup
        {
            public global::LibraryEntry Library;

            public LibLookup()
            {
            }

            internal bool IsSameLibrary(LibTools.LibInfo libInfo) => libInfo.LibName == Library.Name && libInfo.Description == Library.Description;

            internal bool IsSameLibraryEntry(LibTools.LibInfo libInfo) => libInfo.LibName == Library.Name && libInfo.Description == Library.Description;
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct SearchSimilarToItemStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Fields carried across suspensions of the SearchSimilarToItem machine: the item and
            /// the window it works on, plus awaiters for its string-returning and plain task steps.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public LibTools.ResultItem Item;

            public MainWindow2 Window;

            private TaskAwaiter<string> stringAwaiter;

            private TaskAwaiter awaiter;
        }

        [AsyncStateMachine(typeof(ShareMapStateMachine))]
        private void OnShareMapClick(object sender, RoutedEventArgs e)
        {
            // Builder.Start runs MoveNext at once on the caller's thread, up to the first await
            // that has not finished.
            ShareMapStateMachine stateMachine = default(ShareMapStateMachine);
            stateMachine.Builder = AsyncVoidMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        [AsyncStateMachine(typeof(DeletePediaStateMachine))]
        private void OnDeletePediaClick(object sender, RoutedEventArgs e)
        {
            // The machine is given this window as View before it starts, because every step reads
            // the view model through it.
            DeletePediaStateMachine stateMachine = default(DeletePediaStateMachine);
            stateMachine.View = this;
            stateMachine.Builder = AsyncVoidMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Clusters the results into a map and shows it (see BuildMapStateMachine).
        /// </summary>
        [AsyncStateMachine(typeof(BuildMapStateMachine))]
        private Task<bool> BuildMapAsync()
        {
            // The returned task completes with false when there are no results, when a prompt is
            // declined, or when the rebuild fails or is cancelled. It completes with true after a
            // rebuild that ends without an exception.
            BuildMapStateMachine stateMachine = default(BuildMapStateMachine);
            stateMachine.Window = this;
            stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private bool IsSelectedPedia(AllanexPedia pedia)
        {
            // Matches by Name and Owner, not by reference, so a different object with the same two
            // values counts as selected. Returns false whenever nothing is selected.
            return ViewModel.SelectedAllanexPedia != null && pedia.Name == ViewModel.SelectedAllanexPedia.Name && pedia.Owner == ViewModel.SelectedAllanexPedia.Owner;
        }

        /// <summary>
        /// A clicked library: a managed one becomes the one managed library searched; the selection
        /// is kept and the search is run again over it.
        /// </summary>
        private async Task<bool> LoadLibraryAsync(string libraryName)
        {
            // Worked case: the name B among managed libraries A, B and C leaves only B checked. A
            // name not among them leaves every check as it was, yet the selection is still saved
            // and the search still runs.
            if (ViewModel.ManagedLibraries.Any(o => o.Name == libraryName))
            {
                foreach (global::LibraryEntry entry in ViewModel.ManagedLibraries)
                {
                    entry.IsChecked = entry.Name == libraryName;
                }
            }
            SaveSelectedLibraries();
            // An empty or whitespace-only search box ends here with false, after the selection has
            // already been saved.
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                return false;
            }
            // Runs the search again with the current text, passing false as the second argument.
            await SearchLibrariesAsync(SearchBox.Text, false);
            return true;
        }
    }
}
