/*
 * A window for creating a new index library or editing an existing one (a LibTools.LibInfo), and
 * for picking its folders from the local disk or from an indexing provider. The constructor either
 * builds a LibInfo from the one passed in or fills defaults for a new library, then binds the view
 * model and fills the provider lists. Save runs CheckFolderSetup first. For a new library it
 * resolves the team folder, writes the library info, and calls ClearIndexHere to set up an empty
 * index. DeleteLibrary removes the local index and then tries to remove the server-side entry.
 * Handlers that finish the dialog set DialogResult and may leave a StatusMessage for the caller.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Allanex.Client;
using Allanex.Client.Protocols;
using Allanex.Client.SearchExt;
using Allanex.Indexing.Index;

namespace Shell
{

    public sealed partial class LibraryEditorWindow : MetroWindow
    {
        /// <summary>
        /// Bound as the window's DataContext. Its Info property holds the same Library object, and
        /// FolderToIndex and FilesToInclude are the text values the folder and pattern handlers
        /// write to.
        /// </summary>
        private readonly LibraryViewModel viewModel;
        /// <summary>
        /// In edit mode this is a new LibInfo built from the one passed to the constructor. In
        /// create mode it is a fresh object with defaults. Every save, clear and delete in this
        /// window works on this instance.
        /// </summary>
        public LibTools.LibInfo Library;
        /// <summary>
        /// True only when the constructor got no library. Save then takes the create path: team
        /// folder setup, contact and credential fields, and an initial ClearIndexHere.
        /// </summary>
        private bool isNewLibrary = false;
        /// <summary>
        /// Filled by Save and DeleteLibrary just before the window closes, so whoever opened the
        /// dialog can show what happened. It stays empty on Cancel and on RefreshAndIndex.
        /// </summary>
        public string StatusMessage = string.Empty;

        /// <summary>
        /// A null argument switches the window into create mode. Any other value opens it in edit
        /// mode for that library.
        /// </summary>
        public LibraryEditorWindow(LibTools.LibInfo library = null)
        {
            this.InitializeComponent();
            this.viewModel = new LibraryViewModel();
            // Border is 0 in edit mode. The create branch below changes it to 1.
            this.viewModel.Border = 0;

            if (library != null)
            {
                Library = new LibTools.LibInfo(library);
                ItemCountTextBox.Visibility = Visibility.Visible;
                LastModifiedTextBox.Visibility = Visibility.Visible;
                // Builds one line from the document count, a title text and the library size, in
                // that order.
                ItemCountTextBox.Text = Library.NumDocs + Allanex.Parameters.LibEntry.NumDocsTitle + Library.LibSize;
                LastModifiedTextBox.Text = Library.LastModified;
                viewModel.LibTitle = Allanex.Parameters.LibEntry.UpdateLibTitle + Library.LibName;
            }
            else
            {
                isNewLibrary = true;
                // Defaults for a new library. Both e-mail fields and the password are decrypted
                // from the saved account settings, the folder list starts empty, and text saving
                // is on while OCR is off. The exclude pattern and maximum file size are copied
                // from the settings. The default provider is preselected.
                Library = new LibTools.LibInfo()
                {
                    ClientUserEMail = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail),
                    ClientUserPW = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW),
                    FoldersToIndex = new System.Collections.Specialized.StringCollection(),
                    ContactEmail = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail),
                    isInternal = true,
                    SaveText = true,
                    OCRforPics = false,
                    JobStatus = string.Empty,
                    ExludeFilePattern = Allanex.Client.Properties.Settings.Default.IncludeFileRegEx,
                    maxFileSize = Allanex.Client.Properties.Settings.Default.MaxFileSize,
                    Provider = Allanex.Client.Protocols.AllanexProvider.ProviderID,
                    ReIndexInterval = 72,
                };

                // Only a new library may set its name, folder and team flag. The count, date,
                // folder list and validate button are hidden because nothing has been indexed yet.
                IsTeamCheckBox.IsEnabled = true;
                LibFolderTextBox.IsReadOnly = false;
                LibNameTextBox.IsReadOnly = false;
                ItemCountTextBox.Visibility = Visibility.Hidden;
                LastModifiedTextBox.Visibility = Visibility.Hidden;
                FolderListPanel.Visibility = Visibility.Hidden;
                viewModel.LibTitle = Allanex.Parameters.LibEntry.NewLibTitle;
                ValidateButton.Visibility = Visibility.Collapsed;
                viewModel.Border = 1;
            }

            // Must run before DataContext is assigned, so the first binding pass already sees the
            // library.
            viewModel.Info = Library;
            // Set once Info is there, because the bindings read the library through it.
            base.DataContext = this.viewModel;

            // Setup default provider options and populate combobox
            ProviderListComboBox.Items.Clear();
            // The default provider is added first to both the raw ID combo box and the captioned
            // DataProvider list. This keeps the two lists in the same order.
            ProviderListComboBox.Items.Add(Allanex.Client.Protocols.AllanexProvider.ProviderID);
            viewModel.DataProvider.Add(new LibraryViewModel.LibraryImageItem(Allanex.Parameters.LibEntry.Provider_Select, Allanex.Client.Protocols.AllanexProvider.ProviderID));
            // Each registered provider ID goes into both lists. The caption is chosen by the first
            // known provider ID the string contains, tested in the order below. An ID matching
            // none of them gets the generic select caption.
            foreach (string providerId in IndexTools.Providers)
            {
                ProviderListComboBox.Items.Add(providerId);
                string providerCaption;
                if(providerId.Contains( GoogleDocsProvider.ProviderID))
                    providerCaption = Allanex.Parameters.LibEntry.Provider_Google;
                else if (providerId.Contains(WebSiteProvider.ProviderID))
                    providerCaption = Allanex.Parameters.LibEntry.Provider_Web;
                else if (providerId.Contains(CrownPeakProvider.ProviderID))
                    providerCaption = Allanex.Parameters.LibEntry.Provider_CrownPeak;
                else if (providerId.Contains(GmailClientProvider.ProviderID))
                    providerCaption = Allanex.Parameters.LibEntry.Provider_Gmail;
                else if (providerId.Contains(GoogleDriveProvider.ProviderID))
                    providerCaption = Allanex.Parameters.LibEntry.Provider_Gdrive;
                else
                    providerCaption = Allanex.Parameters.LibEntry.Provider_Select;

                viewModel.DataProvider.Add(new LibraryViewModel.LibraryImageItem(providerCaption, providerId));
            }

            // Older or incomplete library records may have no provider. They fall back to the
            // default, so both combo boxes below always get a selection.
            if (String.IsNullOrEmpty(Library.Provider))
                Library.Provider = Allanex.Client.Protocols.AllanexProvider.ProviderID;

            // The plain combo box is selected by its item, the ID string. The captioned combo box
            // is selected by value, matching the ID stored in each LibraryImageItem.
            ProviderListComboBox.SelectedItem = Library.Provider;
            ProviderComboBox.SelectedValue = Library.Provider;
        }

        /// <summary>
        /// Closing with DialogResult false tells the caller nothing was saved. StatusMessage is
        /// left untouched.
        /// </summary>
        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Wipes the library's index files and writes its info back. The index normally lives under
        /// the IndexFolder setting; only a team library that is also internal keeps it under its
        /// own LibFolder.
        /// </summary>
        private void ClearIndexHere()
        {
            string indexFolder = Allanex.Client.Properties.Settings.Default.IndexFolder;
            if (Library.isTeam && Library.isInternal) { indexFolder = Library.LibFolder; }
            // The shared reader and searcher are closed before the files are deleted below.
            LibTools.CloseMainIndexReaderSearcher();
            // For example, IndexFolder "C:\Idx" and LibName "Docs" give "C:\Idx\Docs".
            String filepath = System.IO.Path.Combine(indexFolder, Library.LibName);
            try
            {
                // Only files directly in the library folder are deleted, one at a time. A file
                // that cannot be deleted is skipped. A missing folder is ignored by the outer
                // catch, so LibTools.ClearIndex still runs.
                DirectoryInfo di = new DirectoryInfo(filepath);            
                foreach (FileInfo file in di.GetFiles())
                { 
                    try
                    {
                        file.Delete();  
                    }
                    catch (Exception) { }
                }
            }
            catch { 
            
            }
            LibTools.ClearIndex(indexFolder, Library.LibName);
            // The XML info and the saved library record always go to the IndexFolder setting, even
            // for team libraries whose index sits in LibFolder.
            LibTools.AddXMLLibInfos(Library, Allanex.Client.Properties.Settings.Default.IndexFolder);
            LibTools.SaveLibInfo(Library, Allanex.Client.Properties.Settings.Default.IndexFolder);
            // Invoke runs the status update on the window's dispatcher thread, so this method also
            // works when called from a background thread.
            this.Dispatcher.Invoke(() => ShowLogStatus());
        }

        private void ShowLogStatus()
        {
            // Writes the cleared library's name into the main window's status text.
            MainWindow2.Instance.ViewModel.StatusInfo = StringDecoder.GetString(-694649188) + Library.LibName;
        }

        /// <summary>
        /// Asks the user to confirm before clearing the index. A negative answer leaves everything
        /// unchanged.
        /// </summary>
        private async void ClearIndex(object sender, RoutedEventArgs e)
        {
            var cResult = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694651911),
                StringDecoder.GetString(-694652009) + Library.LibName,
                MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative);
            if (cResult == MessageDialogResult.Negative) { return; }
            ClearIndexHere();
        }

        /// <summary>
        /// Returns false for a missing folder and also for null or empty names, since
        /// Directory.Exists does not throw on those.
        /// </summary>
        public static bool FolderExists(string folderName)
        {
            if (Directory.Exists(folderName))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Rebuilds the folder list without one entry. The box is only read; the result goes to
        /// viewModel.FolderToIndex. Matching is exact and case-sensitive, and every kept line gets
        /// a trailing newline. For example, "A\r\nB" with folder "A" gives "B\r\n".
        /// </summary>
        private void RemoveFolder(TextBox box, string folder)
        {
            string result = string.Empty;
            List<string> lines = new List<string>(box.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            lines.RemoveAll(item => item == folder);
            lines.ForEach(item => result += item + Environment.NewLine);
            viewModel.FolderToIndex = result;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first hard failure shows a message and returns
        /// false. The order is: at least one folder, a non-null name, a name longer than three
        /// characters, missing local folders, OCR setup, then a team folder. Missing folders and
        /// OCR problems never fail the check on their own.
        /// </summary>
        private async Task<bool> CheckFolderSetup()
        {
            if (Library.FoldersToIndex.Count <= 0)
            {
                MessageBox.Show(StringDecoder.GetString(-694651783), Allanex.Parameters.SharedMsgs.LibDisplayError);
                return false;
            }
            if (Library.LibName == null)
            {
                MessageBox.Show(StringDecoder.GetString(-694651394), Allanex.Parameters.SharedMsgs.LibDisplayError);
                return false;
            }
            // The name must have at least four characters. "Lib" is rejected; "Libs" passes.
            if (Library.LibName.Length <= 3)
            {
                MessageBox.Show(StringDecoder.GetString(-694651518), Allanex.Parameters.SharedMsgs.LibDisplayError);
                return false;
            }
            // Existence is checked only for the default file-system provider, because other
            // providers list remote paths. Whichever answer the user gives, the loop continues,
            // and the check does not fail.
            foreach (string srcpath in Library.FoldersToIndex)
            {
                // only check local filesystem folders
                if (!LibraryEditorWindow.FolderExists(srcpath) && Library.Provider == AllanexProvider.ProviderID)
                {
                    var cResult = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694651561),
                           StringDecoder.GetString(-694651535) + srcpath + StringDecoder.GetString(-694651549),
                           MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative);

                    if (cResult == MessageDialogResult.Affirmative) { RemoveFolder(FoldersTextBox, srcpath); }
                }
            }
            // When no IFilter handles .jpg, a notice and a help page are shown. The save is not
            // blocked.
            if (Library.OCRforPics == true) { 
                if(LvTIFilter.IndexingService.FilterLoader.CheckIfIFilterAvailable(@".jpg") == false)
                {
                    MessageBox.Show(Allanex.Parameters.LibEntry.ErrorOCRNotInstalled, Allanex.Parameters.LibEntry.OCRHelpTitle);
                    Process.Start(Allanex.Parameters.LibEntry.Pdf_IfilterLink);
                }
            }
            // With OCR on, the image extensions are added to the include list so the images are
            // picked up.
            if(Library.OCRforPics == true)
            {
                //add image types if its missing but OCR is enabled
                var includePatterns = new List<string>(viewModel.FilesToInclude.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
                if (!includePatterns.Exists(x => x == ".jpg")) { includePatterns.Add(".jpg"); }
                if (!includePatterns.Exists(x => x == ".png")) { includePatterns.Add(".png"); }
                if (!includePatterns.Exists(x => x == ".bmp")) { includePatterns.Add(".bmp"); }
                viewModel.FilesToInclude = String.Join(Environment.NewLine, includePatterns);
            }
            //-------------------------------------
            if (Library.isTeam == true && Library.LibFolder.Length <= 0)
            {
                MessageBox.Show(Allanex.Parameters.LibEntry.ErrorUNCAlert, Allanex.Parameters.SharedMsgs.LibDisplayError);
                return false;
            }
            else { return true; }
        }

        /// <summary>
        /// Removes the library's server-side entry, and its uploaded file if it has one. Returns
        /// false before any dialog when the name is empty or the machine is offline. Every later
        /// exit closes the progress dialog first.
        /// </summary>
        private async Task<bool> RemoveSharedLibrary(string libraryName)
        {
            if (String.IsNullOrEmpty(libraryName)) { return false; }
            if (!Utils.isOnline) { return false; }

            ProgressDialogController controller = await DialogManager.ShowProgressAsync(this, StringDecoder.GetString(-694650894), Allanex.Parameters.SharedMsgs.WaitMessage, false);
            controller.SetIndeterminate();

            string email = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
            string password = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);
            // Credentials must be set before GetValidSessionAsync is called, since that call gets
            // the session they are used for.
            Allanex.Client.SelraNix.SetAllanexCredidentials(email, password);

            bool result = await Allanex.Client.SelraNix.GetValidSessionAsync();
            if (!result)
            {
                await controller.CloseAsync();
                return false;
            }

            controller.SetMessage(StringDecoder.GetString(-694650901));
            // The lookup is keyed by library name plus the e-mail of the current session, not the
            // one decrypted above.
            sharedlibinfoR info = await Allanex.Client.SelraNix.GetLibraryInfoRAsync(libraryName, Allanex.Client.SelraNix.SessionInfo.email);
            if (info == null)
            {
                await controller.CloseAsync();
                return false;
            }

            try
            {
                controller.SetMessage(StringDecoder.GetString(-694650993));
                string fileName = LibTools.DecryptFilename(info._dlfilename, info.LibName);
                controller.SetMessage(StringDecoder.GetString(-694650970));
                // Only a library that is not a team network library has a file to delete. A failed
                // file delete or entry delete just shows a message and still returns true. Only an
                // exception returns false.
                if (!info.IsTeamNetworkLib)
                {
                    bool deleted = await Allanex.Client.SelraNix.FileDeleteAsync(fileName);
                    if (!deleted)
                    {
                        MessageBox.Show(StringDecoder.GetString(-694651072));
                    }
                }
                controller.SetMessage(StringDecoder.GetString(-694651084));
                bool removed = await Allanex.Client.SelraNix.Library_DeleteEntryTAsync(libraryName, Allanex.Client.SelraNix.SessionInfo.email);
                if (!removed)
                {
                    MessageBox.Show(StringDecoder.GetString(-694651089));
                }
            }
            catch
            {
                MessageBox.Show(StringDecoder.GetString(-694651769));
                await controller.CloseAsync();
                return false;
            }

            controller.SetMessage(StringDecoder.GetString(-694651732));
            await controller.CloseAsync();
            return true;
        }

        /// <summary>
        /// Deletes a library after confirmation. Local removal comes first, so the window closes
        /// with DialogResult true even when the server-side removal fails.
        /// </summary>
        private async void DeleteLibrary(object sender, RoutedEventArgs e)
        {
            var cResult = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694651993),
                StringDecoder.GetString(-694652072) + Library.LibName,
                MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative);
            if (cResult == MessageDialogResult.Negative) { return; }

            string libraryName = Library.LibName;
            // The index reader is closed before the folder is deleted.
            LibTools.CloseMainIndexReaderSearcher();
            string path = Allanex.Client.Properties.Settings.Default.IndexFolder + @"\" + libraryName;
            // A team library that is also internal keeps its index under LibFolder, just as in
            // ClearIndexHere.
            if (Library.isTeam && Library.isInternal)
            {
                path = Library.LibFolder + @"\" + Library.LibName;
            }
            MainWindow2.DeleteFolderSafe(path);
            // The second file lies next to the index folder in IndexFolder, named after the
            // library plus a fixed suffix, whatever the team settings are.
            path = Allanex.Client.Properties.Settings.Default.IndexFolder + @"\" + libraryName + StringDecoder.GetString(-694652053);
            File.Delete(path);
            // This message stands if the server-side removal fails. It is replaced only when
            // RemoveSharedLibrary returns true.
            StatusMessage = StringDecoder.GetString(-694652130) + libraryName;

            bool removed = await RemoveSharedLibrary(libraryName);
            if (removed)
            {
                StatusMessage = StringDecoder.GetString(-694652106) + libraryName;
            }
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Tests whether the selected provider can connect, without saving anything. Any exception
        /// shows the same failure dialog as a refused connection.
        /// </summary>
        private async void ConnectProvider(object sender, RoutedEventArgs e)
        {
            string providerName = viewModel.Provider;
            try
            {
                Allanex.Indexing.Index.Provider provider = null;
                // The provider lookup runs on a thread-pool thread. The UI thread awaits it and
                // then keeps using the result.
                await Task.Run(() => provider = IndexTools.GetProvider(providerName) as Allanex.Indexing.Index.Provider);

                if (provider == null)
                {
                    await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694654676) + providerName + StringDecoder.GetString(-694651200),
                        StringDecoder.GetString(-694651146),
                        MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                    return;
                }

                var metroAlertSettings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = StringDecoder.GetString(-694651160),
                    NegativeButtonText = StringDecoder.GetString(-694651244),
                    ColorScheme = MetroDialogColorScheme.Accented,
                    AnimateShow = true,
                    AnimateHide = true
                };
                var cResult = await DialogManager.ShowMessageAsync(this, providerName,
                    StringDecoder.GetString(-694651263),
                    MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative,
                    metroAlertSettings);
                if (cResult == MessageDialogResult.Negative) { return; }

                // The provider is pointed at this library's folder under IndexFolder before its
                // connections are reset, so the reset and the new connection apply to this
                // library.
                provider.LibFolder = System.IO.Path.Combine(Allanex.Client.Properties.Settings.Default.IndexFolder, Library.LibName);
                provider.LibName = Library.LibName;
                await provider.ResetProviderConnectionsAsync();

                string email = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                string password = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);
                // Uses the stored account e-mail and password. The false argument is passed
                // unchanged, as in StartIndex.
                bool hasConnection = await provider.AsyncEnsureConnection(email, password, false);

                if (!hasConnection)
                {
                    await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694651289),
                        StringDecoder.GetString(-694651373) + providerName,
                        MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694651335),
                        StringDecoder.GetString(-694650926) + providerName,
                        MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                }
            }
            catch
            {
                await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694651289),
                    StringDecoder.GetString(-694651373) + providerName,
                    MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
            }
        }

        /// <summary>
        /// Saves the library after CheckFolderSetup. For a new team library, a failure while
        /// resolving or creating the team folder aborts before anything is written.
        /// </summary>
        private async void Save(object sender, RoutedEventArgs e)
        {
            bool foldersOkay = await CheckFolderSetup();
            if (!foldersOkay) { return; }

            if (isNewLibrary)
            {
                try
                {
                    if (this.viewModel.IsTeam)
                    {
                        string libFolder = this.viewModel.LibFolder;
                        try
                        {
                            // A mapped drive letter is turned into its UNC path, so the stored
                            // folder is not tied to one machine's drive mapping. If resolution
                            // fails, the user sees the folder and the error, and nothing is saved.
                            libFolder = Allanex.Client.MappedDriveResolver.ResolveToUNC(this.viewModel.LibFolder);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(string.Format(StringDecoder.GetString(-694652715), this.viewModel.LibFolder, ex.Message));
                            return;
                        }
                        // Creates the library's subfolder inside the shared folder, for example
                        // "\\server\share" and "Docs" give "\\server\share\Docs".
                        Directory.CreateDirectory(libFolder + @"\" + this.Library.LibName);
                        this.Library.isTeam = true;
                        this.Library.LibFolder = libFolder;
                        this.Library.CreatorUser = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                    }
                }
                catch
                {
                    MessageBox.Show(Allanex.Parameters.LibEntry.ErrorUnableTeam, StringDecoder.GetString(-694652848));
                    return;
                }

                // A new library takes its contact fields from the form and its account fields from
                // the stored settings. Edited libraries keep whatever their LibInfo already holds.
                this.Library.ContactName = this.viewModel.ContactName;
                this.Library.ContactEmail = this.viewModel.ContactEmail;
                this.Library.ClientUserEMail = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                this.Library.ClientUserPW = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);
                this.Library.isTeam = this.viewModel.IsTeam;
                this.Library.isInternal = true;
            }

            // Written for both new and edited libraries, always under the IndexFolder setting.
            LibTools.SaveLibInfo(this.Library, Allanex.Client.Properties.Settings.Default.IndexFolder);

            if (isNewLibrary)
            {
                // A new library gets its index folder cleared and its info written, so it starts
                // with an empty index. The short delay follows before the window closes.
                ClearIndexHere();
                await Task.Delay(250);
            }

            StatusMessage = (isNewLibrary) ? Allanex.Parameters.LibEntry.LibNameAdded + Library.LibName : Allanex.Parameters.LibEntry.LibNameUpdate + Library.LibName;
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Lets the user choose folders to index. Non-default providers open a progress dialog,
        /// connect, and show a provider folder browser. The default provider shows a local
        /// directory picker. Both paths replace the folder list with the accepted selection.
        /// </summary>
        private async void StartIndex(object sender, RoutedEventArgs e)
        {
            string providerName = viewModel.Provider;

            if (providerName != AllanexProvider.ProviderID)
            {
                ProgressDialogController controller = null;
                try
                {
                    controller = await DialogManager.ShowProgressAsync(this, providerName, Allanex.Parameters.SharedMsgs.WaitMessage, false);
                    controller.SetIndeterminate();

                    Allanex.Indexing.Index.Provider provider = null;
                    await Task.Run(() => provider = IndexTools.GetProvider(providerName) as Allanex.Indexing.Index.Provider);

                    if (provider == null)
                    {
                        controller.SetMessage(StringDecoder.GetString(-694654458));
                        await Task.Delay(2500);
                        await controller.CloseAsync();
                        return;
                    }

                    controller.SetMessage(StringDecoder.GetString(-694653992));
                    string email = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                    string password = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);

                    // A provider connection needs a stored account e-mail. Without one the user is
                    // told and nothing else happens.
                    if (String.IsNullOrEmpty(email))
                    {
                        MessageBox.Show(StringDecoder.GetString(-694653959) + providerName);
                        await controller.CloseAsync();
                        return;
                    }

                    // Providers in this list also need to be online and to have a valid session
                    // for the stored account.
                    if (providerName == CrownPeakProvider.ProviderID
                        || providerName == StringDecoder.GetString(-694654117)
                        || providerName == WebSiteProvider.ProviderID
                        || providerName == GoogleDocsProvider.ProviderID
                        || providerName == StringDecoder.GetString(-694654190)
                        || providerName == StringDecoder.GetString(-694654203))
                    {
                        if (!Utils.isOnline)
                        {
                            MessageBox.Show(StringDecoder.GetString(-694654148), StringDecoder.GetString(-694654733) + providerName + StringDecoder.GetString(-694654723));
                            await controller.CloseAsync();
                            return;
                        }

                        Allanex.Client.SelraNix.SetAllanexCredidentials(email, password);

                        bool result = await Allanex.Client.SelraNix.GetValidSessionAsync();

                        if (result == false)
                        {
                            MessageBox.Show(Allanex.Parameters.SharedMsgs.NotCredidentials, Allanex.Parameters.SharedMsgs.NoAccount);
                            await controller.CloseAsync();
                            return;
                        }
                        else if (Allanex.Client.SelraNix.SessionInfo.role_allanex_id < 2)
                        {
                            await controller.CloseAsync();
                            // Cleared so the catch block does not try to close a dialog that is
                            // already closed.
                            controller = null;

                            var metroAlertSettings = new MetroDialogSettings()
                            {
                                AffirmativeButtonText = Allanex.Parameters.SharedMsgs.More,
                                AnimateShow = true,
                                NegativeButtonText = Allanex.Parameters.SharedMsgs.UpdateAccount,
                                ColorScheme = MetroDialogColorScheme.Accented
                            };

                            var answer = await DialogManager.ShowMessageAsync(this, Allanex.Parameters.SharedMsgs.FreeAccountPart1,
                                                        Allanex.Parameters.SharedMsgs.FreeAccountPart2,
                                              MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative,
                                                metroAlertSettings);

                            if (answer == MessageDialogResult.Affirmative)
                            {
                                System.Diagnostics.Process.Start("http://www.melravio.com");
                            }

                            return;
                        }
                    }

                    // The progress dialog is closed whether or not the connection worked. It is
                    // then set to null so a later exception does not close it a second time.
                    bool hasConnection = await provider.AsyncEnsureConnection(email, password, false);

                    if (!hasConnection)
                    {
                        MessageBox.Show("Cannot connect to '" + providerName + "'");
                    }
                    await controller.CloseAsync();
                    controller = null;
                    if (!hasConnection)
                    {
                        return;
                    }

                    // Non-empty existing folders are passed to the browser as the starting
                    // selection.
                    var currentFolders = new List<string>();
                    if (viewModel.Info.FoldersToIndex != null)
                    {
                        foreach (string path in viewModel.Info.FoldersToIndex)
                        {
                            if (!String.IsNullOrEmpty(path))
                            {
                                currentFolders.Add(path);
                            }
                        }
                    }
                    string userName = email;
                    // For one provider the account shown is the provider's own connection name
                    // rather than the stored e-mail.
                    if (providerName == StringDecoder.GetString(-694654203)) { userName = provider.GetConnectionName(); }

                    var folderDialog = new ProviderFolderDialog(provider, providerName, userName, currentFolders);
                    bool? accepted = folderDialog.ShowDialog();
                    if ((bool)accepted)
                    {
                        var pickedFolders = new List<string>();
                        foreach (string path in folderDialog.SelectedFolders)
                        {
                            pickedFolders.Add(path);
                        }

                        // An accepted selection replaces the whole folder list, one folder per
                        // line. An empty selection gives an empty list.
                        string folders = string.Join(Environment.NewLine, pickedFolders.ToArray());
                        viewModel.FolderToIndex = folders;
                    }
                }
                catch (Exception ex)
                {
                    // Closes the progress dialog if it is still open, then shows the exception
                    // text.
                    if (controller != null)
                    {
                        await controller.CloseAsync();
                    }
                    MessageBox.Show(ex.Message, StringDecoder.GetString(-694651289));
                }
            }
            else
            {
                var currentFolders = new List<string>();
                if (viewModel.Info.FoldersToIndex != null)
                {
                    foreach (string path in viewModel.Info.FoldersToIndex)
                    {
                        if (!String.IsNullOrEmpty(path))
                        {
                            currentFolders.Add(path);
                        }
                    }
                }
                // Same folder flow for the default provider, using a local directory picker.
                var picker = new DirectoryPickerWindow(currentFolders);
                bool? accepted = picker.ShowDialog();
                if ((bool)accepted)
                {
                    var pickedFolders = new List<string>();
                    foreach (string path in picker.SelectedPaths)
                    {
                        pickedFolders.Add(path);
                    }

                    string folders = string.Join(Environment.NewLine, pickedFolders.ToArray());
                    viewModel.FolderToIndex = folders;
                }

            }
        }

        /// <summary>
        /// Saves the library, flags the library list for reloading, and refreshes it. It then shows
        /// the indexing window and starts indexing this library by name. The dialog closes with
        /// DialogResult false even though the library was saved.
        /// </summary>
        private async void RefreshAndIndex(object sender, RoutedEventArgs e)
        {
            LibTools.SaveLibInfo(Library, Allanex.Client.Properties.Settings.Default.IndexFolder);
            LibTools.AvailableLibsUpdate = true;
            MainWindow2.Instance.RefreshLibraryList();
            MainWindow2.IndexingWindow.Show();
            MainWindow2.IndexingWindow.BringIntoView();
            StartIndex(Library.LibName);
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Indexing target lookup. A library whose name exactly matches an entry in
        /// AvailableLibsTeam is indexed as a team library with that entry's LibFolder as the master
        /// folder. Otherwise the IndexFolder setting is used.
        /// </summary>
        private static void StartIndex(string libname)
        {
            bool isTeam = false;
            string masterLibFolder = Allanex.Client.Properties.Settings.Default.IndexFolder;
            int index = LibTools.AvailableLibsTeam.FindIndex(Tlib => Tlib.LibName == libname);
            if (index >= 0)
            {
                isTeam = true;
                masterLibFolder = LibTools.AvailableLibsTeam[index].LibFolder;
            }
            // IndexFolder is always the second argument. The third argument, 2, is passed as it
            // stands.
            IndexTools.BeginIndexing(libname, Allanex.Client.Properties.Settings.Default.IndexFolder, 2, masterLibFolder, isTeam);
            
        }
    }
}
