/*
 * Handles upkeep of the libraries behind this window: sending a zipped copy of the current
 * library's index folder by e-mail, saving library description files, shutting down and reloading
 * indexes, and deciding what to do with a picked result item. The send handler asks for addresses,
 * checks them, rebuilds the zip, restores the panels, and then sends the zip while a progress
 * dialog is open, but only when an account address is stored. SaveAndShutdownIndexAsync writes
 * every library description first, then stops the indexers, waits for them to end and closes the
 * main searcher. It syncs owned libraries only when an owner name is set. For a result item, the
 * document opens when the user owns it or its file exists; otherwise a dialog offers to request
 * the file or leave it out of the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using System.ServiceModel;
using System.Drawing;
using System.Xml.Serialization;
using System.Threading;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

using Nito.AsyncEx;

using Microsoft.Win32;

using Syroot.Windows.IO;

using Hardcodet.Wpf.TaskbarNotification;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;

using LoadingIndicators.WPF;

using Allanex.Client;
using static Allanex.Client.LibTools;
using Allanex.Indexing;

namespace Shell
{
    public sealed partial class MainWindow2 : MetroWindow
    {
        /// <summary>
        /// Runs when the send-copy button is clicked. The document panel is shown first; if the
        /// input dialog is cancelled it returns null and the handler ends there.
        /// </summary>
        private async void ButtonSendLibraryCopyFeedbackButtonClickedAsync(object sender, RoutedEventArgs args)
        {
            ShowDocumentPanel();

            // Gives the window 100 ms after ShowDocumentPanel before the input dialog opens over
            // it.
            await Task.Delay(100);

            MetroDialogSettings settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = @"ok",
                AnimateShow = true,
                AnimateHide = false,
                NegativeButtonText = @"cancel",
                ColorScheme = MetroDialogColorScheme.Accented
            };

            string addresses = await DialogManager.ShowInputAsync(this, @"Send E-Mail...", @"Please enter the Allanex account e-mail addresses. The copy be sent to all Allanex accounts you enter. Each account should be separated by a comma.", settings);
            if (addresses != null)
            {
                string errors = string.Empty;
                // ValidateEMails returns the accepted addresses and reports problems through the
                // ref string, which starts empty. Any text left in it afterwards means at least
                // one address failed.
                List<string> eMails = EMailAPI.ValidateEMails(addresses, ref errors);

                settings = new MetroDialogSettings();
                settings.AffirmativeButtonText = @"ok";
                settings.AnimateShow = true;
                settings.AnimateHide = false;
                settings.NegativeButtonText = @"cancel";
                settings.ColorScheme = MetroDialogColorScheme.Accented;

                if (!string.IsNullOrEmpty(errors))
                {
                    await DialogManager.ShowMessageAsync(this, @"Invalid E-Mail(s)...", @"There are errors with these e-mail address(es): " + errors, MessageDialogStyle.Affirmative, settings);
                    // Invalid addresses are reported, but sending goes on with the valid ones; it
                    // stops only when none passed.
                    if (eMails.Count == 0) return;
                }

                // The archive has a fixed name in DataFolder, so each send replaces the one
                // before.
                string zipFile = System.IO.Path.Combine(DataFolder, @"ucopyb.zip");

                // Any error while deleting the old archive is ignored.
                try { if (System.IO.File.Exists(zipFile)) { System.IO.File.Delete(zipFile); } } catch { }

                // Returns false when any exception happens while zipping the library folder.
                bool boolFilesCompressed = CompressLibrary(this.Document, zipFile);

                // The panels are restored before the result is checked, so the layout comes back
                // even when zipping failed.
                this.DocumentViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                this.StatusPanel.Visibility = Visibility.Visible;
                this.RefreshButton.Visibility = Visibility.Visible;
                this.ProgressPanel.Visibility = System.Windows.Visibility.Collapsed;

                if (!boolFilesCompressed) { System.Windows.MessageBox.Show(@"There was an error creating the 'backup library'."); return; }

                // The stored account address is decrypted and lower-cased; an empty result is
                // treated as not signed in.
                var strAccountEMail = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail); strAccountEMail = strAccountEMail.ToLowerInvariant();
                if (string.IsNullOrEmpty(strAccountEMail))
                {
                    await DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, @"Allanex Account Needed...", @"To send a copy to someone you need to be signed into a Allanex account. If you have any questions then please send an e-mail to 'support@app.example'. We reply to all e-mails as soon as possible.", MessageDialogStyle.Affirmative, settings);
                }   else
                {
                    // Uses the same CurrentResultItem library that was zipped, so the subject
                    // names the library attached.
                    string strLibraryName = CurrentResultItem.LibraryName;

                    string subject = @"[Allanex "
                        + strLibraryName
                        + @"] User Library Copy of "
                        + strAccountEMail
                        + @"...";

                    #region M A I L  B O D Y  P A R T  O N E

                    string mailbody = @"<p style=""color:#202020""><span style=""font-size:12pt"">I was thinking of you and this is a copy of the library of a friend who trusts you.</span></p>";

                    #endregion

                    var mwSettings = new MetroDialogSettings() { AnimateShow = false, AnimateHide = false, ColorScheme = MetroDialogColorScheme.Accented };
                    // There is no progress to report while sending, so the dialog stays
                    // indeterminate.
                    var controller = await DialogManager.ShowProgressAsync((MetroWindow)Application.Current.MainWindow, @"Sending your library...", @"Please be patient. Due to gmail spam restrictions this make take up to 5 minutes to send depending on your computer and e-mail provider...", false, mwSettings);
                    controller.SetIndeterminate();

                    var sent = await EMailAPI.SendEMail(eMails, subject, mailbody, zipFile, string.Empty, @"support@app.example");
                    // On failure the message stays for three seconds before the dialog closes; on
                    // success it closes at once.
                    if (sent == false)
                    {
                        controller.SetMessage(@"There was an error while trying to send your library. Timeout error....");

                        await Task.Delay(3000);
                    }

                    await controller.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Holds the retrieving flag true for up to three seconds. Cancelling the token ends the
        /// delay early through an exception that is caught, so the flag is always reset.
        /// </summary>
        public async Task LoadAsync(CancellationToken cancellationToken)
        {
            ViewModel.iAllanexIsRetrievingSection3 = true;

            try
            {
                await Task.Delay(3000, cancellationToken);
            }
            catch
            {
            }

            ViewModel.iAllanexIsRetrievingSection3 = false;
        }

        private async Task SaveAndShutdownIndexAsync()
        {
            // Descriptions are written before the indexers are interrupted and the searcher is
            // closed.
            await SaveIndexAsync();
            await ShutdownAsync();

            if (!string.IsNullOrWhiteSpace(ownerName))
            {
                // Awaiting the dispatcher call waits only until SyncOwnedLibrariesAsync has
                // started and returned its task, not until the reload has finished.
                await Application.Current.Dispatcher.InvokeAsync<Task>(SyncOwnedLibrariesAsync);
            }
        }

        private async Task RebuildAndSaveIndexAsync()
        {
            // Reloading comes before saving, so the saved descriptions match the reloaded library
            // list.
            await RebuildIndexAsync();
            await SaveIndexAsync();
        }

        /// <summary>
        /// Opens the item when the user owns it or its file is on this computer; otherwise it asks
        /// whether to request the file or leave the item out.
        /// </summary>
        private async Task AsyncAddResultItemToLibraryUserUploadsCatalogDB(ResultItem ri, bool forceOpen)
        {
            // The greedy .+ runs to the last slash or backslash, so "C:\docs\a.pdf" gives "a.pdf".
            // A path with no separator does not match and gives an empty string.
            string file = Regex.Match(ri.path, @"(?:.+)(?:\\|\/)(.*)").Groups[1].Value;

            #region I F  O W N E R  T H E N  J U S T  I N  D B 

            // For the owner's own items, the document opens without checking for the file on disk.
            if (ownerName == ri.OwnerEMail)
            {
                ViewModel.StatusInfo = "Indexing " + file + " in the Cloud...";
                myProgressRing_LibResultWindow.IsActive = true;

                await ShowDocumentAsync(ri);

                ViewModel.StatusInfo = string.Empty;
                myProgressRing_LibResultWindow.IsActive = false;
            }

            #endregion

            #region E L S E  I F  F I L E  E X I S T S 

            else if (await FileExistsAsync(ri.path, 4000))
            {
                // Reached when someone else owns the item but its path was found; the steps are
                // the same as in the owner branch.
                ViewModel.StatusInfo = "Indexing " + file + " in the Cloud...";
                myProgressRing_LibResultWindow.IsActive = true;

                await ShowDocumentAsync(ri);

                ViewModel.StatusInfo = string.Empty;
                myProgressRing_LibResultWindow.IsActive = false;
            }

            #endregion

            #region E L S E  A S K  T O  D O W N L O A D  T H E  M E T A D A T A

            else
            {
                // Affirmative is "request", negative is "don't index", and the auxiliary "cancel"
                // falls through both branches below, so it does nothing.
                var settings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = @"request",
                    AnimateShow = true,
                    AnimateHide = false,
                    FirstAuxiliaryButtonText = @"cancel",
                    NegativeButtonText = @"don't index",
                    ColorScheme = MetroDialogColorScheme.Accented
                };
                MessageDialogResult answer = await DialogManager.ShowMessageAsync(this, @"The file associated with this library item was not found on your computer...",
                        @"You can request a download of the file '" + ri.File + @"' from the owner of this item, or you can 'Don't Index' the metadata associated with this item. (Metadata are the strings of text in this item.)" + Environment.NewLine + Environment.NewLine + "If you request a download from " + ri.OwnerEMail + ", Allanex will index it automatically when you launch it the next time.",
                    MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);

                #region R E Q U E S T  A N D  I M P O R T

                if (answer == MessageDialogResult.Affirmative)
                {
                    // The item's metadata is decompressed and then searched for under its File name.
                    string documentText = await Allanex.Indexing.Index.Provider.DecompressAsync(ri.enc);
                    // After this search, the loop below selects the first result with the same
                    // File and Size. If none matches, the selection is left unchanged.
                    await SearchSimilarAsync(string.Empty, string.Empty, string.Empty, ri.File, documentText, true, 20, string.Empty, -1);

                    foreach (ResultItem item in ViewModel.Resultitemscol)
                    {
                        if (item.File == ri.File && item.Size == ri.Size)
                        {
                            ViewModel.StatusInfo = "Library item found...";
                            ResultsList.SelectedItem = item;
                            break;
                        }
                    }
                }

                #endregion

                #region D O N T   I N D E X

                else if (answer == MessageDialogResult.Negative)
                {
                    // Removes the item from the results shown; nothing is changed on disk.
                    ExcludeResultItemFromIndex(ri);
                }

                #endregion
            }

            #endregion
        }
    
        /// <summary>
        /// Packs the index folder of the current library into a zip file.
        /// </summary>
        private bool CompressLibrary(object view, string zipFile)
        {
            // A missing folder or a failed write ends up in the catch and returns false.
            try
            {
                string libraryFolder = System.IO.Path.Combine(Allanex.Client.Properties.Settings.Default.IndexFolder, CurrentResultItem.LibraryName);
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                {
                    // Inside the archive, the files sit under a folder named after the library.
                    zip.AddDirectory(libraryFolder, CurrentResultItem.LibraryName);
                    zip.Save(zipFile);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the description file of every library built here into the index folder.
        /// </summary>
        private Task SaveIndexAsync()
        {
            // The folder setting is read on the calling thread, before the work moves to the
            // thread pool.
            string indexFolder = Allanex.Client.Properties.Settings.Default.IndexFolder;
            return Task.Run(() =>
            {
                // ToList takes a copy, so the loop runs over the libraries present when the save
                // began.
                foreach (LibInfo libInfo in LibTools.AvailableLibs.ToList())
                {
                    LibTools.SaveLibInfo(libInfo, indexFolder);
                }
            });
        }

        /// <summary>
        /// Reloads the library lists and reopens the indexes on them.
        /// </summary>
        internal Task RebuildIndexAsync()
        {
            return ReloadLibrariesAsync();
        }

        /// <summary>
        /// Stops the running indexers, waits until they ended and closes the indexes.
        /// </summary>
        private Task ShutdownAsync()
        {
            // Runs on the thread pool so the polling loop does not hold the UI thread.
            return Task.Run(async () =>
            {
                IndexTools.InterruptIndexing();
                // Checks every 200 ms while the status call returns true; the searcher is closed
                // only after it returns false.
                while (IndexTools.GetStatus_WaitUntilAllIndexersEnded())
                {
                    await Task.Delay(200);
                }
                LibTools.CloseMainIndexReaderSearcher();
            });
        }

        /// <summary>
        /// Leaves an item out of the results shown.
        /// </summary>
        private void ExcludeResultItemFromIndex(ResultItem ri)
        {
            // The shared collection is changed under the view model's lock; SearchResults is
            // changed outside it.
            lock (ViewModel.resultItemsLock)
            {
                ViewModel.Resultitemscol.Remove(ri);
            }
            SearchResults.Remove(ri);
        }
    }
}
