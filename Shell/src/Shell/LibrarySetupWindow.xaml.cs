/*
 * Builds and runs a window that lists index sources and lets the user attach or detach a library
 * per source. The constructor fills a LibrarySourcesModel, bound as DataContext, with one fixed
 * "Unsortierte Dateien" entry and one entry per name in IndexTools.Providers, each flagged by
 * whether LibTools.AvailableLibs already has a matching library. Toggling an entry runs
 * OnProviderToggled: depending on the entry's Connected value it either tears down that library's
 * index folder and description or creates a LibInfo, connects the provider, saves and clears the
 * index. Both paths end by raising the LibTools refresh flags and asking the main window to
 * rebuild its index. Closing the window restarts the indexing services through LibTools.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;
using Allanex.Indexing.Index;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using static Allanex.Client.LibTools;

namespace Shell
{
	public sealed partial class LibrarySetupWindow : MetroWindow
	{
        #region "Felder und Eingenschaften"

        /// <summary>
        /// Bound as the window's DataContext; its DataProvider collection holds every entry the
        /// window shows.
        /// </summary>
        private readonly LibrarySourcesModel model;

        /// <summary>
        /// Used to rebuild the search index and to save the selected libraries after changes.
        /// </summary>
        private readonly MainWindow2 mainWindow;

        /// <summary>
        /// Appended to an entry's label to form both the library name and its folder name under the
        /// index folder, so label "X" becomes "X.Library".
        /// </summary>
        private readonly string librarySuffix = ".Library";
        #endregion

        /// <summary>
        /// The unsorted-files entry is always added first, then one entry per provider name in the
        /// order IndexTools.Providers enumerates them.
        /// </summary>
        public LibrarySetupWindow(MainWindow2 mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;
            this.model = new LibrarySourcesModel();
            base.DataContext = this.model;
            // Marks the unsorted-files entry as having a library when any available library is
            // named exactly "Unsortierte Dateien.Library".
            bool hasUnsortedLibrary = AvailableLibs.FirstOrDefault(this.IsUnsortedLibrary) != null;
            this.model.DataProvider.Add(new LibrarySourcesModel.LibrarySource("Computer", "Unsortierte Dateien", hasUnsortedLibrary));
            using (List<string>.Enumerator enumerator = IndexTools.Providers.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    // A fresh closure per provider carries that provider's name into
                    // MatchesLibrary, so each lookup compares against its own name rather than the
                    // loop's current one.
                    ProviderClosure closure = new ProviderClosure();
                    closure.owner = this;
                    closure.ProviderName = enumerator.Current;
                    bool hasLibrary = AvailableLibs.FirstOrDefault(closure.MatchesLibrary) != null;
                    string caption;
                    // The first match wins. A provider name containing both "DropBox" and
                    // "Library" is shown as "Dropbox". A name matching none of the checks is shown
                    // as "Computer".
                    if (closure.ProviderName.Contains("GDrive"))
                    {
                        caption = "Google Drive";
                    }
                    else if (closure.ProviderName.Contains("DropBox"))
                    {
                        caption = "Dropbox";
                    }
                    else if (closure.ProviderName.Contains("OneDrive"))
                    {
                        caption = "OneDrive";
                    }
                    else if (closure.ProviderName.Contains("JD"))
                    {
                        caption = "Jottacloud";
                    }
                    else if (closure.ProviderName.Contains("Library"))
                    {
                        caption = "Platzhalter";
                    }
                    else
                    {
                        caption = "Computer";
                    }
                    // The provider name, not the caption, is passed on, so the display caption
                    // never takes part in later library matching.
                    this.model.DataProvider.Add(new LibrarySourcesModel.LibrarySource(caption, closure.ProviderName, hasLibrary));
                }
            }
        }

        /// <summary>
        /// Handles the switch on every entry; which branch runs depends on the entry's Connected
        /// value when the handler reads it.
        /// </summary>
        private async void OnProviderToggled(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggle = null;
            try
            {
                // A sender that is not a ToggleSwitch leaves toggle null, and the check below then
                // returns without doing anything.
                toggle = (ToggleSwitch)sender;
            }
            catch
            {
            }
            if (!(toggle?.DataContext is LibrarySourcesModel.LibrarySource))
            {
                return;
            }
            // One shared label holder is handed to the background job objects, so the label they
            // report matches the entry that was toggled.
            ProviderLabelState labelState = new ProviderLabelState();
            LibrarySourcesModel.LibrarySource target = (LibrarySourcesModel.LibrarySource)toggle.DataContext;
            string indexFolder = Settings.Default.IndexFolder;
            labelState.label = target.Label;

            // Detach branch: unless the user answers "Nein", this removes the library's index data
            // and its saved description.
            if (!target.Connected)
            {
                MetroDialogSettings settings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = "Ja",
                    AnimateShow = true,
                    NegativeButtonText = "Nein",
                    ColorScheme = MetroDialogColorScheme.Accented
                };
                MessageDialogResult result = await DialogManager.ShowMessageAsync(this, "Frage", "Gab es bereits einen Index für " + target.Label + " von einer früheren Nutzung dieser Bibliothek auf diesem Computer?", MessageDialogStyle.AffirmativeAndNegative, settings);
                // A negative answer puts the switch back to Connected = true and leaves everything
                // on disk untouched.
                if (result == MessageDialogResult.Negative)
                {
                    target.Connected = true;
                    return;
                }

                // For a label "X" this names the folder "X.Library" under the index folder.
                string receiverFolderName = target.Label + this.librarySuffix;
                bool failed = false;
                try
                {
                    ProviderJob job = new ProviderJob();
                    job.labelState = labelState;
                    job.indexProvider = null;
                    // LoadProvider runs off the UI thread; a null indexProvider afterwards means
                    // no provider could be loaded for this label.
                    await Task.Run(new Action(job.LoadProvider));
                    if (job.indexProvider == null)
                    {
                        await DialogManager.ShowMessageAsync(this, job.labelState.label + " ist nicht einzurichten.", "Stornieren", MessageDialogStyle.Affirmative, null);
                        target.Connected = true;
                        return;
                    }
                    string libFolder = Path.Combine(indexFolder, receiverFolderName);
                    job.indexProvider.LibFolder = libFolder;
                    job.indexProvider.LibName = receiverFolderName;
                    // The provider's connections are reset before any files are removed. Any
                    // exception during loading or resetting is routed to the failure dialog below.
                    await job.indexProvider.ResetProviderConnectionsAsync();
                }
                catch
                {
                    failed = true;
                }
                if (failed)
                {
                    await DialogManager.ShowMessageAsync(this, labelState.label + " ist nicht einzurichten.", "Stornieren", MessageDialogStyle.Affirmative, null);
                    target.Connected = true;
                    return;
                }

                // The shared index reader is closed before its folder is deleted, because the
                // reader may still hold the folder's files open.
                LibTools.CloseMainIndexReaderSearcher();
                string path = Settings.Default.IndexFolder + "\\" + receiverFolderName;
                try
                {
                    // Delete errors are ignored, so a folder that is missing or only partly
                    // removed does not stop the teardown.
                    MainWindow2.DeleteFolderSafe(path);
                }
                catch
                {
                }
                // The library's description goes with its index, so the library is no longer listed.
                try
                {
                    File.Delete(Settings.Default.IndexFolder + "\\" + receiverFolderName + ".xml");
                }
                catch
                {
                }
                // The lock file inside the library folder is deleted separately, and any failure
                // is ignored, as with the folder.
                path = Settings.Default.IndexFolder + "\\" + receiverFolderName + "\\ElsaNex_Populate.AddXMLInfos.lock";
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
                // The switch ends up off, and the LibTools flags are raised so the next index
                // access reloads the library list and reopens the reader.
                target.Connected = false;
                LibTools.AvailableLibsUpdate = true;
                LibTools.force_reopen_indexreader = true;
                try
                {
                    // A failure while rebuilding is swallowed; the teardown itself has already
                    // happened.
                    await this.mainWindow.RebuildIndexAsync();
                }
                catch
                {
                }
                return;
            }

            // Attach branch: the close button and status label stay hidden and the ring spins
            // until one of the exits below restores them.
            this.closeButton.Visibility = Visibility.Hidden;
            this.statusLabel.Visibility = Visibility.Hidden;
            this.progressRing.IsActive = true;
            LibInfo libInfo = new LibInfo();
            libInfo.ClientUserEMail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            libInfo.ClientUserPW = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
            libInfo.FoldersToIndex = new System.Collections.Specialized.StringCollection();
            libInfo.ContactEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            libInfo.Description = "Dateien des gezippten Profilverzeichnisses am Computer ";
            libInfo.isInternal = true;
            libInfo.SaveText = true;
            libInfo.OCRforPics = false;
            libInfo.JobStatus = string.Empty;
            // The value of IncludeFileRegEx from the settings is stored in the exclude pattern
            // field exactly as read.
            libInfo.ExludeFilePattern = Settings.Default.IncludeFileRegEx;
            libInfo.maxFileSize = Settings.Default.MaxFileSize;
            libInfo.Provider = ProviderIdOf(target.Label);
            libInfo.ReIndexInterval = 24;
            libInfo.LibName = target.Label + this.librarySuffix;
            string libraryFolder = Path.Combine(indexFolder, libInfo.LibName);
            // For the unsorted-files entry the root of the system directory is indexed. A system
            // directory of "D:\Windows\system32" gives "D:\"; an empty root falls back to "C:\".
            // Every other entry indexes "C:\".
            if (labelState.label == "Unsortierte Dateien")
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                libInfo.FoldersToIndex.Add(string.IsNullOrEmpty(root) ? "C:\\" : root);
            }
            else
            {
                libInfo.FoldersToIndex.Add("C:\\");
            }

            // Three failure exits follow: no provider, login refused, or an exception. Each shows
            // a dialog, sets Connected back to false and restores the hidden controls.
            bool setupFailed = false;
            try
            {
                LibSetupJob setupJob = new LibSetupJob();
                setupJob.labelState = labelState;
                setupJob.indexProvider = null;
                await Task.Run(new Action(setupJob.LoadProvider));
                if (setupJob.indexProvider == null)
                {
                    await DialogManager.ShowMessageAsync(this, setupJob.labelState.label + " ist nicht einzurichten.", "Stornieren", MessageDialogStyle.Affirmative, null);
                    target.Connected = false;
                    this.closeButton.Visibility = Visibility.Visible;
                    this.statusLabel.Visibility = Visibility.Visible;
                    this.progressRing.IsActive = false;
                    return;
                }
                setupJob.indexProvider.LibFolder = libraryFolder;
                setupJob.indexProvider.LibName = libInfo.LibName;
                await setupJob.indexProvider.ResetProviderConnectionsAsync();
                string email = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
                string password = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
                // The stored account email and password are decrypted and handed to the provider;
                // a false result is treated as a failed login.
                bool connected = await setupJob.indexProvider.AsyncEnsureConnection(email, password, false);
                if (!connected)
                {
                    await DialogManager.ShowMessageAsync(this, "Anmeldung fehlgeschlagen.", "Suche nach Anmeldedaten für " + setupJob.labelState.label, MessageDialogStyle.Affirmative, null);
                    target.Connected = false;
                    this.closeButton.Visibility = Visibility.Visible;
                    this.statusLabel.Visibility = Visibility.Visible;
                    this.progressRing.IsActive = false;
                    return;
                }
            }
            catch
            {
                setupFailed = true;
            }
            if (setupFailed)
            {
                await DialogManager.ShowMessageAsync(this, "Anmeldung fehlgeschlagen.", "Einrichtung mit " + labelState.label, MessageDialogStyle.Affirmative, null);
                target.Connected = false;
                this.closeButton.Visibility = Visibility.Visible;
                this.statusLabel.Visibility = Visibility.Visible;
                this.progressRing.IsActive = false;
                return;
            }

            // The contact and account fields are assigned again from settings just before the
            // LibInfo is first saved.
            libInfo.ContactName = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            libInfo.ContactEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            libInfo.ClientUserEMail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            libInfo.ClientUserPW = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
            libInfo.isTeam = false;
            libInfo.isInternal = true;
            try
            {
                // If saving the description fails, setup stops here, before any index files are
                // touched.
                LibTools.SaveLibInfo(libInfo, Settings.Default.IndexFolder);
            }
            catch
            {
                System.Windows.MessageBox.Show("Bibliothek konnte nicht gespeichert werden.");
                this.closeButton.Visibility = Visibility.Visible;
                this.statusLabel.Visibility = Visibility.Visible;
                this.progressRing.IsActive = false;
                return;
            }
            try
            {
                // The index reader is closed before the library folder's files are deleted.
                // Failing to close only shows a message, and setup continues.
                LibTools.CloseMainIndexReaderSearcher();
            }
            catch
            {
                System.Windows.MessageBox.Show("Anbieter-Indexverbindung im Protokoll freigegeben");
            }
            try
            {
                // Only files directly inside the library folder are deleted, and each one
                // separately; subfolders are left alone, and a missing folder is ignored.
                DirectoryInfo directoryInfo = new DirectoryInfo(libraryFolder);
                foreach (FileInfo fileInfo in directoryInfo.GetFiles())
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch
            {
            }
            try
            {
                // The index is cleared and the XML library info added before JobStatus is set, and
                // the LibInfo is saved a second time so the stored copy carries the status. A
                // failure here only shows a message, and the switch is still set to connected
                // below.
                LibTools.ClearIndex(indexFolder, libInfo.LibName);
                LibTools.AddXMLLibInfos(libInfo, Settings.Default.IndexFolder);
                libInfo.JobStatus = "Konto eingerichtet";
                LibTools.SaveLibInfo(libInfo, Settings.Default.IndexFolder);
            }
            catch
            {
                System.Windows.MessageBox.Show("Übertragung des Suchindex nicht möglich!");
            }
            LibTools.AvailableLibsUpdate = true;
            LibTools.force_reopen_indexreader = true;
            target.Connected = true;
            // The success dialog is awaited before the controls come back, so the user confirms it
            // first.
            await DialogManager.ShowMessageAsync(this, "Erfolg", "Suchindex für " + labelState.label, MessageDialogStyle.Affirmative, null);
            this.closeButton.Visibility = Visibility.Visible;
            this.statusLabel.Visibility = Visibility.Visible;
            this.progressRing.IsActive = false;
            try
            {
                // The rebuild runs after the UI is restored; a failure only shows a message.
                await this.mainWindow.RebuildIndexAsync();
            }
            catch
            {
                System.Windows.MessageBox.Show("Suchindex konnte nicht neu aufgebaut werden.");
            }
        }

        /// <summary>
        /// Opens the editor for the library that matches the clicked button's entry. Nothing
        /// happens if the sender is not a Button, its DataContext is not a LibrarySource, or no
        /// available library matches.
        /// </summary>
        private async void OnEditLibraryClick(object sender, RoutedEventArgs e)
        {
            ToggleContext context = new ToggleContext();
            context.owner = this;
            Button button = null;
            try
            {
                button = (Button)sender;
            }
            catch
            {
            }
            context.item = button?.DataContext as LibrarySourcesModel.LibrarySource;
            if (context.item != null)
            {
                LibInfo libInfo = LibTools.AvailableLibs.FirstOrDefault(context.MatchesLibrary);
                if (libInfo != null)
                {
                    LibraryEditorWindow editor = new LibraryEditorWindow(libInfo);
                    bool? accepted = editor.ShowDialog();
                    // Only an accepted dialog marks the library list stale, saves the main
                    // window's selection and rebuilds the index.
                    if (accepted.Value)
                    {
                        LibTools.AvailableLibsUpdate = true;
                        this.mainWindow.SaveSelectedLibraries();
                        try
                        {
                            await this.mainWindow.RebuildIndexAsync();
                        }
                        catch
                        {
                            System.Windows.MessageBox.Show("Suchindex konnte nicht neu aufgebaut werden.");
                        }
                    }
                }
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // The indexing services are restarted through LibTools with the current index folder
            // and DEBUG setting before the window closes.
            LibTools.RestartIndexingServices(2, Settings.Default.IndexFolder, Settings.Default.DEBUG);
            this.Close();
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the unsorted-files label plus the library
        /// suffix.
        /// </summary>
        private bool IsUnsortedLibrary(LibInfo libInfo)
        {
            return libInfo.LibName == "Unsortierte Dateien" + this.librarySuffix;
        }

        private sealed partial class ProviderClosure
        {
            /// <summary>
            /// Provider name compared by MatchesLibrary, one instance per entry built in the
            /// constructor.
            /// </summary>
            public string ProviderName;

            public LibrarySetupWindow owner;
        }

        private sealed partial class ProviderJob
        {
            /// <summary>
            /// Set by LoadProvider on a background thread and read back on the UI thread after the
            /// awaited task completes; null signals failure.
            /// </summary>
            public Allanex.Indexing.Index.Provider indexProvider;

            public ProviderLabelState labelState;
        }

        /// <summary>
        /// Reference wrapper, so every holder reads the same label string.
        /// </summary>
        private sealed class ProviderLabelState
        {
            public string label;
        }

        private sealed partial class ToggleContext
        {
            /// <summary>
            /// Entry whose button was clicked, used by MatchesLibrary to find its LibInfo.
            /// </summary>
            public LibrarySourcesModel.LibrarySource item;

            public LibrarySetupWindow owner;
        }

        private sealed partial class LibSetupJob
        {
            /// <summary>
            /// Set by LoadProvider in the attach branch; stays null if no provider could be loaded
            /// for the label.
            /// </summary>
            public Allanex.Indexing.Index.Provider indexProvider;

            public ProviderLabelState labelState;
        }
    }
}
