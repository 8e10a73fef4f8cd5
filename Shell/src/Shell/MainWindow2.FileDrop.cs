/*
 * Runs the window's asynchronous actions as explicit state machines: searching for documents
 * similar to a result item, handling files or attachments dropped on the window, reloading the
 * library lists, toggling run-at-startup, checking through a provider whether a file exists,
 * unsharing a pedia, clearing the indexes and showing a confirmation dialog. Each launcher method
 * fills a struct, sets its state to -1 and calls the builder's Start, which runs MoveNext until
 * the first await that is not yet complete. A suspended machine keeps a state number and its
 * awaiter in fields, and the next MoveNext reads them back, clears the awaiter and sets the state
 * to -1 before going on. Parsing and index work are moved to pool threads through small helper
 * classes, whose fields carry the input and the result between threads. A machine that ends, by
 * result or by exception, leaves its state at -2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Shell
{
    public sealed partial class MainWindow2 : MetroWindow
    {
        private partial struct SearchSimilarToItemStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Resumes at the awaiter recorded in State: 0 is waiting on decompression, 1 on the
            /// text search, 2 on the search by document id. Any other value is a fresh start and
            /// picks the path from Item.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                // State is read once into a local, so the branch is chosen from the value at entry
                // even though the code below rewrites State before each suspension.
                int currentState = State;
                try
                {
                    bool loadFromIndex;
                    // A resumed state fixes the path instead of testing Item again, so a change to
                    // Item during an await cannot switch branches halfway. The fresh test uses the
                    // stored index entry only when LuceneDocID is zero or more and enc is null or
                    // at most 5 characters long. Otherwise enc is decompressed and searched as
                    // text.
                    if (currentState == 0 || currentState == 1)
                        loadFromIndex = false;
                    else if (currentState == 2)
                        loadFromIndex = true;
                    else
                        loadFromIndex = Item.LuceneDocID >= 0 && (Item.enc == null || Item.enc.Length <= 5);

                    // A single awaiter variable serves both searches, and on resume it is reloaded
                    // from the awaiter field that states 1 and 2 share.
                    System.Runtime.CompilerServices.TaskAwaiter searchWait;
                    if (loadFromIndex)
                    {
                        if (currentState != 2)
                        {
                            // The index path sends the item's path, file, library name and
                            // LuceneDocID with empty text, so the search is anchored to that
                            // document rather than to supplied text.
                            searchWait = Window.SearchSimilarAsync(string.Empty, string.Empty, Item.path, Item.File, string.Empty, false, 0, Item.LibraryName, Item.LuceneDocID).GetAwaiter();
                            if (!searchWait.IsCompleted)
                            {
                                // State and awaiter are stored before AwaitUnsafeOnCompleted
                                // because the continuation calls MoveNext again, and that call
                                // reads both back. The return leaves the builder unfinished until
                                // then.
                                State = 2;
                                awaiter = searchWait;
                                Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SearchSimilarToItemStateMachine>(ref searchWait, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // Resuming from state 2 clears the awaiter field and sets State to -1,
                            // marking the machine as running again before GetResult can throw.
                            searchWait = awaiter;
                            awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            State = -1;
                        }
                        // GetResult rethrows any exception from the search, and the catch below
                        // turns it into a faulted task.
                        searchWait.GetResult();
                    }
                    else
                    {
                        if (currentState != 1)
                        {
                            System.Runtime.CompilerServices.TaskAwaiter<string> textWait;
                            if (currentState != 0)
                            {
                                // Decompression comes first because the text search needs its
                                // result, the document text, as an argument.
                                textWait = Allanex.Indexing.Index.Provider.DecompressAsync(Item.enc).GetAwaiter();
                                if (!textWait.IsCompleted)
                                {
                                    State = 0;
                                    stringAwaiter = textWait;
                                    Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<string>, SearchSimilarToItemStateMachine>(ref textWait, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                textWait = stringAwaiter;
                                stringAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<string>);
                                State = -1;
                            }
                            string documentText = textWait.GetResult();
                            // Both flags are raised before the search starts, so they are set even
                            // when SearchSimilarAsync completes synchronously or throws.
                            Allanex.Client.LibTools.force_reopen_indexreader = true;
                            AppFlags.IndexUpToDate = false;
                            // The text path passes the decompressed text and -1 as the document
                            // id, and leaves path and library name empty, so this search is not
                            // tied to an existing index entry.
                            searchWait = Window.SearchSimilarAsync(string.Empty, string.Empty, string.Empty, Item.File, documentText, false, 0, string.Empty, -1).GetAwaiter();
                            if (!searchWait.IsCompleted)
                            {
                                State = 1;
                                awaiter = searchWait;
                                Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SearchSimilarToItemStateMachine>(ref searchWait, ref this);
                                return;
                            }
                        }
                        else
                        {
                            searchWait = awaiter;
                            awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            State = -1;
                        }
                        searchWait.GetResult();
                    }
                }
                catch (System.Exception exception)
                {
                    // -2 marks the machine as finished, whether it ended with an exception or with
                    // a result.
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                // SetStateMachine only forwards to the builder, which uses it when the struct is
                // boxed.
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Carries one list entry into a predicate: MatchesPedia is true only when a pedia's Name
        /// and Owner both equal the entry's PediaName and PediaOwner, so two pedias with the same
        /// name but different owners never match.
        /// </summary>
        private sealed class PediaMatchClosure
        {
            public Allanex.Client.AllanexPediaListR listEntry;
            public PediaMatchClosure()
            { }

            internal bool MatchesPedia(Allanex.Client.AllanexPedia pedia)
            {
                return pedia.Name == listEntry.PediaName && pedia.Owner == listEntry.PediaOwner;
            }
        }

        //drag and drop ui
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct DropHandlerStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// -1 means running or fresh, 0 to 3 mark the four suspension points, and -2 means
            /// finished.
            /// </summary>
            public int state;

            /// <summary>
            /// With a void builder no task goes back to OnDrop's caller, and an exception set on it
            /// is raised on the synchronization context captured at start.
            /// </summary>
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;

            /// <summary>
            /// The drag data is read only on a fresh start; later states work from the parser
            /// fields.
            /// </summary>
            public System.Windows.DragEventArgs dragArgs;

            public MainWindow2 owner;

            /// <summary>
            /// fileParser and filePath survive the awaits of the file path and are set to null once
            /// that path ends without an exception.
            /// </summary>
            private DroppedFileParser fileParser;

            private string filePath;

            /// <summary>
            /// attachmentParser holds the request whose temp file DeleteDroppedFile removes.
            /// </summary>
            private DroppedAttachmentParser attachmentParser;

            /// <summary>
            /// One awaiter field serves all four suspension points, since each of them awaits a
            /// plain Task.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;

            /// <summary>
            /// States: 0 and 1 wait on the file parse and file search, 2 and 3 on the
            /// browser-content parse and search, -2 is done, and anything else is a fresh drop.
            /// Each helper returns true when it has suspended, and MoveNext then returns without
            /// completing the builder.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                try
                {
                    bool suspended;
                    switch (currentState)
                    {
                        case 0:
                        case 1:
                            // States 0 and 1 resume inside ContinueFileDrop, and states 2 and 3
                            // inside ContinueBrowserDrop.
                            suspended = ContinueFileDrop(currentState);
                            break;
                        case 2:
                        case 3:
                            suspended = ContinueBrowserDrop(currentState);
                            break;
                        default:
                            // Handled is set before any format check, so the event counts as
                            // handled even when the data has neither format and nothing else
                            // happens.
                            dragArgs.Handled = true;
                            if (owner.IsDetailsShown)
                            {
                                owner.HideSidePanel();
                            }
                            // A file drop is tested first, so data offering both formats takes the
                            // file path. The false argument asks only for the exact format,
                            // without conversion.
                            if (dragArgs.Data.GetDataPresent(System.Windows.DataFormats.FileDrop, false))
                                suspended = ContinueFileDrop(currentState);
                            else if (dragArgs.Data.GetDataPresent(StringDecoder.GetString(-694668378)))
                                suspended = ContinueBrowserDrop(currentState);
                            else
                                suspended = false;
                            break;
                    }
                    // When a helper has suspended, returning here leaves the builder open until
                    // the awaited task resumes MoveNext.
                    if (suspended)
                        return;
                }
                catch (System.Exception exception)
                {
                    state = -2;

                    builder.SetException(exception);

                    return;
                }
                state = -2;
                builder.SetResult();
            }

            /// <summary>
            /// Parses the first dropped file on a pool thread, writes its text to a fixed file and
            /// searches for documents similar to it. Returns true when suspended at the parse
            /// (state 0) or the search (state 1), and false when finished or when there is nothing
            /// to parse.
            /// </summary>
            private bool ContinueFileDrop(int currentState)
            {
                System.Runtime.CompilerServices.TaskAwaiter pending;
                if (currentState != 1)
                {
                    if (currentState != 0)
                    {
                        fileParser = new DroppedFileParser();

                        // A null array or a null first entry ends the drop at once, before the
                        // busy indicator or the status changes. Only files[0] is used, so dropping
                        // three files searches for the first alone.
                        string[] files = (string[])dragArgs.Data.GetData(System.Windows.DataFormats.FileDrop);
                        if (files == null)
                            return false;

                        string firstFile = ArrayHelpers.FirstOrDefault<string>(files);
                        if (firstFile == null)
                            return false;

                        filePath = firstFile;
                        fileParser.SourceFile = new System.IO.FileInfo(filePath);

                        // The window comes to the front and the busy indicator turns on before
                        // parsing starts.
                        owner.BringToFront();
                        owner.busyind.IsActive = true;
                        owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668683);

                        fileParser.ParsedText = string.Empty;
                        // Task.Run moves the parse to a pool thread; the parser object carries the
                        // input file there and brings ParsedText back.
                        pending = Task.Run(new Action(fileParser.ParseFile)).GetAwaiter();
                        if (!pending.IsCompleted)
                            return Suspend(0, pending);
                    }
                    else
                    {
                        pending = Resume();
                    }
                    // GetResult rethrows any parse exception to the catch in MoveNext, which skips
                    // the status updates below.
                    pending.GetResult();

                    owner.busyind.IsActive = false;
                    owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668787);

                    // Whitespace-only text counts as empty. Nothing is written or searched, and
                    // the status message replaces the one set just above.
                    if (string.IsNullOrWhiteSpace(fileParser.ParsedText))
                    {
                        owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668294);
                        fileParser = null;
                        filePath = null;
                        return false;
                    }

                    // The parsed text is written to a fixed file, and that file's path becomes the
                    // search's first argument, with the dropped file's name as the second.
                    System.IO.File.WriteAllText(StringDecoder.GetString(-694668321), fileParser.ParsedText);
                    pending = owner.SearchSimilarAsync(StringDecoder.GetString(-694668321), System.IO.Path.GetFileName(filePath), string.Empty, string.Empty, string.Empty, false, 0, string.Empty, -1).GetAwaiter();
                    if (!pending.IsCompleted)
                        return Suspend(1, pending);
                }
                else
                {
                    pending = Resume();
                }
                // After the search the fields are cleared, so the struct no longer refers to the
                // parser or the path.
                pending.GetResult();
                fileParser = null;
                filePath = null;
                return false;
            }

            /// <summary>
            /// Handles a drop that carries a stream under one format and the file contents under a
            /// second: it takes a file name from the stream, writes the contents to a temp file of
            /// that name, parses it on a pool thread and searches as ContinueFileDrop does. States
            /// 2 and 3 are its parse and search suspensions.
            /// </summary>
            private bool ContinueBrowserDrop(int currentState)
            {
                System.Runtime.CompilerServices.TaskAwaiter pending;
                if (currentState != 3)
                {
                    if (currentState != 2)
                    {
                        ParseRequest request = new ParseRequest();
                        System.IO.Stream dropStream = (System.IO.Stream)dragArgs.Data.GetData(StringDecoder.GetString(-694668378));

                        // Only the first 512 bytes of the stream are read, into a buffer that
                        // starts out zero-filled.
                        byte[] header = new byte[512];
                        dropStream.Read(header, 0, 512);

                        var nameBuilder = new System.Text.StringBuilder();
                        // The name starts at byte 76 and ends at the first zero byte or at the end
                        // of the buffer. Each byte becomes one char of the same code, so the bytes
                        // 'a', '.', 't', 'x', 't', 0 at 76 to 81 give "a.txt".
                        for (int i = 76; i < header.Length && header[i] != 0; i++)
                        {
                            //decode char byte.
                            nameBuilder.Append(System.Convert.ToChar(header[i]));
                        }

                        dropStream.Close();

                        string tempFolder = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                        // GetFileName keeps only the last path segment, so "dir\a.txt" becomes
                        // "a.txt". An empty name stops the drop with a status message.
                        string droppedName = System.IO.Path.GetFileName(nameBuilder.ToString());
                        if (string.IsNullOrEmpty(droppedName))
                        {
                            owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668429);
                            return false;
                        }
                        string tempFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempFolder, droppedName));
                        // The resolved path must lie directly in the temp folder, compared without
                        // case and without a trailing separator, so "C:\Temp\" and "C:\Temp" count
                        // as equal. A name that resolves anywhere else stops with the same status.
                        if (!string.Equals(System.IO.Path.GetDirectoryName(tempFile).TrimEnd(System.IO.Path.DirectorySeparatorChar), tempFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        {
                            owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668429);
                            return false;
                        }

                        // The contents are read as a MemoryStream, with conversion allowed, copied
                        // whole from position 0 and written with FileMode.Create, which replaces
                        // any file of that name.
                        System.IO.MemoryStream memoryStream = (System.IO.MemoryStream)dragArgs.Data.GetData(StringDecoder.GetString(-694668452), true);
                        byte[] fileBytes = new byte[memoryStream.Length];
                        memoryStream.Position = 0;

                        memoryStream.Read(fileBytes, 0, (int)memoryStream.Length);
                        System.IO.FileStream fileStream = new System.IO.FileStream(tempFile, System.IO.FileMode.Create);
                        fileStream.Write(fileBytes, 0, fileBytes.Length);
                        fileStream.Close();

                        request.tempFile = new System.IO.FileInfo(tempFile);

                        // A file missing after the write ends the drop with the same status as a
                        // rejected name.
                        if (!request.tempFile.Exists)
                        {
                            owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668429);
                            return false;
                        }

                        // The parser's fields are set before Task.Run; the pool thread reads the
                        // request and writes parsedText back.
                        attachmentParser = new DroppedAttachmentParser();
                        attachmentParser.request = request;
                        owner.BringToFront();
                        owner.busyind.IsActive = true;
                        owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668683);
                        attachmentParser.parsedText = string.Empty;
                        pending = Task.Run(new Action(attachmentParser.ParseFile)).GetAwaiter();
                        if (!pending.IsCompleted)
                            return Suspend(2, pending);
                    }
                    else
                    {
                        pending = Resume();
                    }
                    pending.GetResult();

                    owner.busyind.IsActive = false;
                    owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668787);

                    // The same whitespace test as the file path decides whether there is anything
                    // to search.
                    if (string.IsNullOrWhiteSpace(attachmentParser.parsedText))
                    {
                        owner.ViewModel.StatusInfo = StringDecoder.GetString(-694668294);
                        // The temp file is removed on the empty-text path and after a finished
                        // search. If parsing or searching throws, it is left in place.
                        DeleteDroppedFile();
                        return false;
                    }

                    // As with a dropped file, the text goes to the fixed file, and the temp file's
                    // name is passed as the second search argument.
                    System.IO.File.WriteAllText(StringDecoder.GetString(-694668321), attachmentParser.parsedText);
                    pending = owner.SearchSimilarAsync(StringDecoder.GetString(-694668321), System.IO.Path.GetFileName(attachmentParser.request.tempFile.FullName), string.Empty, string.Empty, string.Empty, false, 0, string.Empty, -1).GetAwaiter();
                    if (!pending.IsCompleted)
                        return Suspend(3, pending);
                }
                else
                {
                    pending = Resume();
                }
                pending.GetResult();
                DeleteDroppedFile();
                return false;
            }

            /// <summary>
            /// Deletes the temp file and drops the parser. Both calls come after the parse has set
            /// attachmentParser, so the request is present.
            /// </summary>
            private void DeleteDroppedFile()
            {
                attachmentParser.request.tempFile.Delete();
                attachmentParser = null;
            }

            /// <summary>
            /// Records the next state and the awaiter, then registers this machine as the
            /// continuation. Both fields are written before the call, so the copy the builder later
            /// resumes holds them, and returning true tells the caller to return without finishing
            /// the builder.
            /// </summary>
            private bool Suspend(int nextState, System.Runtime.CompilerServices.TaskAwaiter pending)
            {
                state = nextState;
                taskAwaiter = pending;
                builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, DropHandlerStateMachine>(ref pending, ref this);
                return true;
            }

            /// <summary>
            /// Takes the stored awaiter back and clears the field so the completed task is no
            /// longer held. State -1 marks the machine as running before the caller's GetResult.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter Resume()
            {
                System.Runtime.CompilerServices.TaskAwaiter pending = taskAwaiter;
                taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                state = -1;
                return pending;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Pairs a result item with the window in one object; it has no behavior of its own.
        /// </summary>
        private sealed class KeywordLoadContext
        {
            public Allanex.Client.LibTools.ResultItem resultItem;
            public MainWindow2 owner;
            public KeywordLoadContext()
            { }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ReloadLibrariesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public MainWindow2 owner;

            /// <summary>
            /// The refresher lives across the await because RebuildLibraryList needs the
            /// WasNoLibsInfoVisible value recorded before the reload.
            /// </summary>
            private LibraryListRefresher refresher;

            private System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter pending;
                    if (currentState != 0)
                    {
                        refresher = new LibraryListRefresher();
                        refresher.Owner = owner;
                        refresher.WasNoLibsInfoVisible = false;
                        // Each UI step goes through its control's Dispatcher.Invoke, which runs it
                        // synchronously on that control's thread. HideNoLibsInfo records whether
                        // the hint was visible before hiding it.
                        owner.noLibsInfo.Dispatcher.Invoke(new System.Action(refresher.HideNoLibsInfo));
                        owner.libraryListBox.Dispatcher.Invoke(new System.Action(owner.ClearLibraryList));
                        owner.sharedLibraryList.Dispatcher.Invoke(new System.Action(owner.ClearSharedLibraryList));
                        // ReloadLibraryData runs on a pool thread, after both lists have been
                        // emptied.
                        pending = System.Threading.Tasks.Task.Run(new System.Action(StaticCallbacks.Shared.ReloadLibraryData)).GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            state = 0;
                            taskAwaiter = pending;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, ReloadLibrariesStateMachine>(ref pending, ref this);
                            return;
                        }
                    }
                    else
                    {
                        pending = taskAwaiter;
                        taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                    }
                    pending.GetResult();
                    // The list is rebuilt on the window's dispatcher only after the reload task
                    // has completed.
                    owner.Dispatcher.Invoke(new System.Action(refresher.RebuildLibraryList));
                    // LoadLibraries starts on a pool thread without being awaited, so the returned
                    // task can complete before the libraries are loaded, and its exceptions never
                    // reach this builder.
                    System.Threading.Tasks.Task.Run(new System.Action(owner.LoadLibraries));
                }
                catch (System.Exception exception)
                {
                    state = -2;

                    builder.SetException(exception);

                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct CloseWindowStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;

            private System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter pending;
                    // State 0 is the resume after the toggle; any other state is a fresh click.
                    if (currentState == 0)
                    {
                        pending = taskAwaiter;
                        taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                        pending.GetResult();
                    }
                    else if (LicenseCheck.IsLicensed())
                    {
                        pending = AppHelpers.ToggleStartupAsync().GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            state = 0;
                            taskAwaiter = pending;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, CloseWindowStateMachine>(ref pending, ref this);
                            return;
                        }
                        pending.GetResult();
                    }
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct FileExistsStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> builder;
            public string path;

            private FileExistsChecker checker;
            /// <summary>
            /// timeoutMs goes to CancellationTokenSource in milliseconds and bounds only the
            /// existence check, not the connection step.
            /// </summary>
            public int timeoutMs;
            private System.Runtime.CompilerServices.TaskAwaiter<bool> boolAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                bool result;
                try
                {
                    // RunStep returns true when it has suspended. Otherwise result already holds
                    // the final answer for SetResult.
                    if (RunStep(currentState, out result))
                        return;
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Runs three stages: choose a provider from the path, ensure a connection (suspension
            /// state 0), then wait for the existence check or the timeout (state 1). Early exits
            /// give false, except the one fixed provider name, which gives true.
            /// </summary>
            private bool RunStep(int currentState, out bool result)
            {
                result = false;
                System.Runtime.CompilerServices.TaskAwaiter<bool> pending;
                if (currentState != 1)
                {
                    // providerName is assigned only on a fresh start. When resuming from state 0
                    // it stays null, but the code after that resume never reads it.
                    string providerName = null;
                    if (currentState != 0)
                    {
                        checker = new FileExistsChecker();
                        checker.filePath = path;
                        // The provider name defaults to a fixed value. It is replaced by the first
                        // capture group of a pattern applied to the path, but only
                        // when that group is non-empty.
                        providerName = StringDecoder.GetString(-694654340);
                        string matchedProvider = System.Text.RegularExpressions.Regex.Match(checker.filePath, StringDecoder.GetString(-694674608)).Groups[1].Value;
                        if (!string.IsNullOrEmpty(matchedProvider) && matchedProvider != string.Empty)
                        {
                            providerName = matchedProvider;
                        }
                        // A path whose provider equals one fixed name is reported as existing
                        // without any connection or check.
                        if (providerName == StringDecoder.GetString(-694669208))
                        {
                            result = true;
                            return false;
                        }
                        checker.provider = null;
                    }
                    try
                    {
                        if (currentState != 0)
                        {
                            checker.provider = Allanex.Client.IndexTools.GetProviderInstance(providerName, false);
                            if (checker.provider == null)
                            {
                                // An unknown provider shows a message ending with its name and
                                // gives false.
                                System.Windows.MessageBox.Show(StringDecoder.GetString(-694630652) + providerName);
                                return false;
                            }
                            // The stored account credentials are decrypted from the settings and
                            // passed to AsyncEnsureConnection together with true.
                            string userAccountEMail = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                            string userAccountPassword = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);
                            pending = checker.provider.AsyncEnsureConnection(userAccountEMail, userAccountPassword, true).GetAwaiter();
                            if (!pending.IsCompleted)
                                return Suspend(0, pending);
                        }
                        else
                        {
                            pending = Resume();
                        }
                        // A refused connection yields false. Any exception from looking up the
                        // provider or connecting is shown and yields false.
                        if (!pending.GetResult())
                            return false;
                    }
                    catch (System.Exception exception)
                    {
                        System.Windows.MessageBox.Show(exception.Message);
                        return false;
                    }
                    // A fresh TaskCompletionSource takes whichever result comes first: the check's
                    // own, or false from the timeout. With timeoutMs 3000 and a check taking 10
                    // seconds, the answer is false after about 3 seconds, and the later
                    // TrySetResult is ignored.
                    checker.completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
                    var cts = new System.Threading.CancellationTokenSource(timeoutMs);
                    // The false argument runs the timeout callback without the current
                    // synchronization context.
                    cts.Token.Register(new System.Action(checker.CancelCompletion), false);
                    // The check is started as a task of its own; the blocking wait for the
                    // provider's answer happens there, not in this machine.
                    var fileCheck = new System.Threading.Tasks.Task(new System.Action(checker.CheckFileExists));
                    fileCheck.Start();
                }
                try
                {
                    if (currentState != 1)
                    {
                        pending = checker.completion.Task.GetAwaiter();
                        if (!pending.IsCompleted)
                            return Suspend(1, pending);
                    }
                    else
                    {
                        pending = Resume();
                    }
                    result = pending.GetResult();
                }
                catch
                {
                    // Any exception while awaiting the completion also gives false, so this stage
                    // never faults the returned task.
                    result = false;
                }
                return false;
            }

            private bool Suspend(int nextState, System.Runtime.CompilerServices.TaskAwaiter<bool> pending)
            {
                state = nextState;
                boolAwaiter = pending;
                builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<bool>, FileExistsStateMachine>(ref pending, ref this);
                return true;
            }

            private System.Runtime.CompilerServices.TaskAwaiter<bool> Resume()
            {
                System.Runtime.CompilerServices.TaskAwaiter<bool> pending = boolAwaiter;
                boolAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<bool>);
                state = -1;
                return pending;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct UnsharePediaStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public Allanex.Client.AllanexPedia pedia;
            public MainWindow2 owner;

            private System.Runtime.CompilerServices.TaskAwaiter<bool> boolAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter<bool> pending;
                    if (currentState == 0)
                    {
                        pending = boolAwaiter;
                        boolAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<bool>);
                        state = -1;
                        pending.GetResult();
                    }
                    else if (pedia.IsShared && pedia.Owner == MainWindow2.ownerName)
                    {
                        // The delete request is queued before the local changes, so it names the
                        // pedia as it was while still shared.
                        Allanex.Client.AllanexPediaNetworkQueueItem queueItem = new Allanex.Client.AllanexPediaNetworkQueueItem();
                        queueItem.QueueAction = Allanex.Client.actionType.DELETEPEDIA;
                        queueItem.PediaName = pedia.Name;
                        queueItem.PediaOwner = pedia.Owner;
                        MainWindow2.AllanexPediaNetworkState.Enqueue(queueItem);
                        lock (owner.ViewModel.NogglepediaLock)
                        {
                            pedia.IsShared = false;
                            pedia.SharedWith.Clear();
                        }
                        // Items added by others are collected first and removed in a second loop,
                        // so NogglepediaList is not changed while it is being enumerated. Items
                        // added by ownerName stay.
                        List<Allanex.Client.LibTools.ResultItem> foreignItems = new List<Allanex.Client.LibTools.ResultItem>();
                        foreach (Allanex.Client.LibTools.ResultItem item in pedia.NogglepediaList)
                        {
                            if (item.addedBy != MainWindow2.ownerName)
                            {
                                foreignItems.Add(item);
                            }
                        }
                        // Both edits to the pedia are made under the view model's NogglepediaLock.
                        lock (owner.ViewModel.NogglepediaLock)
                        {
                            foreach (Allanex.Client.LibTools.ResultItem foreignItem in foreignItems)
                            {
                                pedia.NogglepediaList.Remove(foreignItem);
                            }
                        }
                        // The queue is flushed only when online; otherwise the delete request
                        // stays queued. The flush's bool result is not used.
                        if (Allanex.Client.Utils.isOnline)
                        {
                            pending = owner.FlushNetworkQueueAsync(false).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                state = 0;
                                boolAwaiter = pending;
                                builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<bool>, UnsharePediaStateMachine>(ref pending, ref this);
                                return;
                            }
                            pending.GetResult();
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ClearIndexStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainWindow2 owner;

            private System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter pending;
                    if (currentState != 0)
                    {
                        // Wraps ClearIndexAsync for a click handler; a failure there ends up in
                        // the void builder and is raised on the captured context.
                        pending = owner.ClearIndexAsync().GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            state = 0;
                            taskAwaiter = pending;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, ClearIndexStateMachine>(ref pending, ref this);
                            return;
                        }
                    }
                    else
                    {
                        pending = taskAwaiter;
                        taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                    }
                    pending.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ConfirmDialogStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;

            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> builder;

            public MainWindow2 owner;

            private System.Runtime.CompilerServices.TaskAwaiter<MahApps.Metro.Controls.Dialogs.MessageDialogResult> dialogAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                bool result;
                try
                {
                    // On resume the role test is skipped, because currentState != 0 is checked
                    // first. A role of 2 or more returns true without any dialog.
                    if (currentState != 0 && Allanex.Client.SelraNix.SessionInfo.role_allanex_id >= 2)
                    {
                        result = true;
                    }
                    else
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<MahApps.Metro.Controls.Dialogs.MessageDialogResult> pending;
                        if (currentState != 0)
                        {
                            MahApps.Metro.Controls.Dialogs.MetroDialogSettings metroDialogSettings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings
                            {
                                AffirmativeButtonText = StringDecoder.GetString(-694654965),
                                AnimateShow = true,
                                NegativeButtonText = StringDecoder.GetString(-694654942),
                                ColorScheme = MahApps.Metro.Controls.Dialogs.MetroDialogColorScheme.Accented
                            };
                            // A two-button dialog with fixed texts is shown on the window; the
                            // state machine resumes when the user answers.
                            pending = MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(owner, StringDecoder.GetString(-694654512), StringDecoder.GetString(-694654471), MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative, metroDialogSettings).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                state = 0;
                                dialogAwaiter = pending;
                                builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<MahApps.Metro.Controls.Dialogs.MessageDialogResult>, ConfirmDialogStateMachine>(ref pending, ref this);
                                return;
                            }
                        }
                        else
                        {
                            pending = dialogAwaiter;
                            dialogAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<MahApps.Metro.Controls.Dialogs.MessageDialogResult>);
                            state = -1;
                        }
                        MahApps.Metro.Controls.Dialogs.MessageDialogResult messageDialogResult = pending.GetResult();
                        if (messageDialogResult == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                        {
                            // An affirmative answer starts a process from a fixed string. Either
                            // answer returns false, so with role 1 and an affirmative click the
                            // process starts and the result is still false.
                            System.Diagnostics.Process.Start(StringDecoder.GetString(-694654552));
                        }
                        result = false;
                    }
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct ResultSelectionStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;

            public MainWindow2 Owner;

            private PreviewLoader loader;

            private string providerName;

            private PreviewLoader activeLoader;

            private System.Runtime.CompilerServices.TaskAwaiter<string> stringAwaiter;
        }
    
        /// <summary>
        /// The returned task completes after the search finishes, or faults with the first
        /// exception from decompression or searching.
        /// </summary>
        private Task SearchSimilarToItemAsync(Allanex.Client.LibTools.ResultItem item)
        {
            SearchSimilarToItemStateMachine stateMachine = new SearchSimilarToItemStateMachine();
            stateMachine.Item = item;
            stateMachine.Window = this;
            stateMachine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Being void, the handler returns to WPF at the first incomplete await, and the rest of
        /// the drop continues later through the captured context.
        /// </summary>
        private void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            DropHandlerStateMachine stateMachine = new DropHandlerStateMachine();
            stateMachine.owner = this;
            stateMachine.dragArgs = e;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }

        /// <summary>
        /// The returned task completes once the rebuild has been dispatched, not when LoadLibraries
        /// finishes.
        /// </summary>
        private Task ReloadLibrariesAsync()
        {
            ReloadLibrariesStateMachine stateMachine = new ReloadLibrariesStateMachine();
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// No task is returned; an exception from the toggle is raised on the captured context.
        /// </summary>
        private void OnRunAtStartupClick(object sender, System.Windows.RoutedEventArgs e)
        {
            CloseWindowStateMachine stateMachine = new CloseWindowStateMachine();
            stateMachine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Resolves to true only when the provider confirms the file within timeoutMs after
        /// connecting, or for the one fixed provider name; every failure resolves to false.
        /// </summary>
        private Task<bool> FileExistsAsync(string path, int timeoutMs)
        {
            FileExistsStateMachine stateMachine = new FileExistsStateMachine();
            stateMachine.path = path;
            stateMachine.timeoutMs = timeoutMs;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// The returned task faults only when the queue flush or an earlier step throws.
        /// </summary>
        private Task UnsharePediaAsync(Allanex.Client.AllanexPedia pedia)
        {
            UnsharePediaStateMachine stateMachine = new UnsharePediaStateMachine();
            stateMachine.pedia = pedia;
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        private void OnClearIndexClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ClearIndexStateMachine stateMachine = new ClearIndexStateMachine();
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Empties the indexes of the libraries built here and indexes them anew.
        /// </summary>
        private async Task ClearIndexAsync()
        {
            // Only a Negative answer stops here; any other answer goes on to clear the indexes.
            MessageDialogResult answer = await this.ShowMessageAsync(StringDecoder.GetString(-694651911), StringDecoder.GetString(-694652009), MessageDialogStyle.AffirmativeAndNegative);
            if (answer == MessageDialogResult.Negative)
            {
                return;
            }
            // The index folder is read once, so ClearIndex and RestartIndexingServices both get
            // the same value.
            string indexFolder = Allanex.Client.Properties.Settings.Default.IndexFolder;
            await Task.Run(() =>
            {
                // The main reader and searcher are closed before any index is cleared.
                Allanex.Client.LibTools.CloseMainIndexReaderSearcher();
                // ToList takes a snapshot of the internal libraries before the first index is
                // cleared.
                foreach (Allanex.Client.LibTools.LibInfo libInfo in Allanex.Client.LibTools.AvailableLibs.Where(library => library.isInternal).ToList())
                {
                    Allanex.Client.LibTools.ClearIndex(indexFolder, libInfo.LibName);
                }
                // Indexing restarts once, after every internal library has been cleared; 1 and the
                // DEBUG setting are passed on as they are.
                Allanex.Client.LibTools.RestartIndexingServices(1, indexFolder, Allanex.Client.Properties.Settings.Default.DEBUG);
            });
            // Rebuild and save run one after the other, each awaited, so the save follows a
            // finished rebuild.
            await RebuildIndexAsync();
            await SaveIndexAsync();
        }

        /// <summary>
        /// Resolves to true only for a role of 2 or more; the dialog path always resolves to false.
        /// </summary>
        private Task<bool> czl()
        {
            ConfirmDialogStateMachine stateMachine = new ConfirmDialogStateMachine();
            stateMachine.owner = this;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        private void ClearLibraryList()
        {
            // Called through libraryListBox's dispatcher during a reload.
            ViewModel.Libraries.Clear();
        }

        private void ClearSharedLibraryList()
        {
            // Called through sharedLibraryList's dispatcher during a reload.
            ViewModel.SharedLibraries.Clear();
        }

        /// <summary>
        /// Parses a dropped file on a pool thread.
        /// </summary>
        private sealed class DroppedFileParser
        {
            public System.IO.FileInfo SourceFile;

            public string ParsedText;

            internal void ParseFile()
            {
                // Runs on a pool thread; an exception here reaches the drop handler through the
                // awaited task.
                ParsedText = Allanex.Indexing.Index.Parsers.FileParser.Parse(SourceFile, 0, true);
            }
        }

        private sealed class ParseRequest
        {
            /// <summary>
            /// Points at the temp file written from the dropped contents; the drop handler deletes
            /// it after use.
            /// </summary>
            public System.IO.FileInfo tempFile;
        }

        /// <summary>
        /// Parses a dropped mail or browser attachment, written to a temp file, on a pool thread.
        /// </summary>
        private sealed class DroppedAttachmentParser
        {
            public ParseRequest request;

            public string parsedText;

            internal void ParseFile()
            {
                // Parses the temp file with the same arguments as a dropped file.
                parsedText = Allanex.Indexing.Index.Parsers.FileParser.Parse(request.tempFile, 0, true);
            }
        }

        /// <summary>
        /// Checks on a task of its own whether a file its provider names exists; the timeout
        /// cancels the wait with false.
        /// </summary>
        private sealed class FileExistsChecker
        {
            public string filePath;

            public Allanex.Indexing.Index.Provider provider;

            public TaskCompletionSource<bool> completion;

            internal void CancelCompletion()
            {
                // Timeout callback. TrySetResult keeps a result the check has already set, so a
                // check that finishes first wins.
                completion.TrySetResult(false);
            }

            internal void CheckFileExists()
            {
                try
                {
                    // Blocks this task's thread on Result. Any failure, which Result wraps in an
                    // AggregateException, is turned into false.
                    completion.TrySetResult(provider.VerfiyFileExistsAsync(filePath).Result);
                }
                catch
                {
                    completion.TrySetResult(false);
                }
            }
        }

        private sealed class LibraryListRefresher
        {
            public MainWindow2 Owner;

            public bool WasNoLibsInfoVisible;

            internal void HideNoLibsInfo()
            {
                // Runs on noLibsInfo's dispatcher before the lists are cleared, so it records the
                // hint's visibility as it was before the reload.
                WasNoLibsInfoVisible = Owner.ViewModel.IsNoLibsInfoVisible;
                Owner.ViewModel.IsNoLibsInfoVisible = false;
            }

            /// <summary>
            /// Refreshes the library lists; the shared libraries are fetched anew from the backend.
            /// </summary>
            internal void RebuildLibraryList()
            {
                Owner.libraryListBox.Items.Refresh();
                // RefreshAccountAndSharedLibsAsync is started without being awaited, so the check
                // below does not wait for it.
                Owner.RefreshAccountAndSharedLibsAsync();
                // The hint comes back only if it was visible before and there are still no
                // libraries. Visible before with 0 libraries shows it again; visible before with 2
                // libraries keeps it hidden.
                if (WasNoLibsInfoVisible && Owner.ViewModel.Libraries.Count == 0)
                {
                    Owner.ViewModel.IsNoLibsInfoVisible = true;
                }
            }
        }

        private static partial class StaticCallbacks
        {
            internal static partial class Shared
            {
                /// <summary>
                /// Marks the library lists changed and closes the indexes, so the next search
                /// reloads and reopens them.
                /// </summary>
                internal static readonly System.Action ReloadLibraryData = () =>
                {
                    // The update flag is set before the reader and searcher are closed.
                    Allanex.Client.LibTools.AvailableLibsUpdate = true;
                    Allanex.Client.LibTools.CloseMainIndexReaderSearcher();
                };

                /// <summary>
                /// Key selector that returns an item's Score.
                /// </summary>
                internal static readonly System.Func<AllanexMap.ResultItem, double> ByScore = item => item.Score;
            }
        }
    }
}
