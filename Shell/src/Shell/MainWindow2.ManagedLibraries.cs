/*
 * The window class's closing, managed-library and search code: closing a window that isn't
 * minimized hides the app to the tray instead of exiting. It also fills the managed-libraries list
 * from the account, deletes a shared library after a session check and optional confirmation, adds
 * grouping to the results view on a double-click, and runs a managed journal search that turns API
 * articles into result items. Account email and password are read encrypted from the user settings
 * and decrypted before each remote call. The search resets the static foundArticleHits count at
 * its start and sets it from the response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Hardcodet.Wpf.TaskbarNotification;
using Allanex.Client;
using SelraNixAllanexAPI.Models;

namespace Shell
{
    /// <summary>
    /// Logique d'interaction pour MainWindow2.xaml
    /// </summary>
    public sealed partial class MainWindow2 : MetroWindow
    {
        //main window
        #region Window Events / Handlers
        /*
       * Handle Windows shutting down
       */
        #region ForceShutdown

        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Once a real close has been requested, the close is only logged and e.Cancel is left
            // as it came in, so the window really closes.
            if (IsClosingRequested)
            {
                AllanexBackend.AllanexProtocol.Add(StringDecoder.GetString(-694631258));
                return;
            }

            //Hide this window and show
            e.Cancel = true;

            // A window that isn't minimized goes to the tray: every open window of the application
            // is hidden, then the main window is minimized and hidden, with the close still
            // cancelled.
            if (Application.Current.MainWindow.WindowState != WindowState.Minimized && IsClosingRequested == false)
            {
                foreach (Window window in Application.Current.Windows)
                {
                    window.Hide();
                }
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
                Application.Current.MainWindow.Hide();

                e.Cancel = true;

                //switch to status flyout and show it
                TrayIconViewModel trayIconModel = (TrayIconViewModel)TrayIcon.DataContext;
                // The tray icon's view model is made visible and given the localized ready text,
                // and a balloon tip shows that the application is still running after the window
                // vanished.
                trayIconModel.ShowNotifyIcon = Visibility.Visible;
                trayIconModel.ttext = Allanex.Application.Localization.Langugetag2("76#Ready");
                TrayIcon.ShowBalloonTip(Allanex.Application.Localization.Langugetag2("19#NOG Search"), Allanex.Application.Localization.Langugetag2("76#Ready"), BalloonIcon.Info);
            }
            else
            {
                // When already minimized, the close stays cancelled (set
                // above) and the app runs startup again instead.
                AllanexBackend.AllanexProtocol.Add("MainWindow::CANCEL - send to taskbar if allanex share is being deactivated");

                // StartupAsync is not awaited, so OnClosing returns right after starting it.
                StartupAsync();
            }
        }

        /// <summary>
        /// Asks a yes/no question through the MahApps dialog manager. A negative answer ends here,
        /// and any other answer awaits IsLibAvailableAsync(2, false).
        /// </summary>
        private async void ConfirmAndCheckLibrary()
        {
            var answer = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694678095), StringDecoder.GetString(-694678188), MessageDialogStyle.AffirmativeAndNegative, null);
            if (answer == MessageDialogResult.Negative)
            {
                return;
            }

            await IsLibAvailableAsync(2, false);
        }

        #endregion ForceShutdown

        /// <summary>
        /// Opening the managed libraries list fetches the account's managed libraries.
        /// </summary>
        private async void OnManagedLibrariesExpanded(object sender, RoutedEventArgs e)
        {
            // Every expansion reloads the list from scratch rather than reusing an earlier result.
            await LoadManagedLibrariesAsync();
        }

        /// <summary>
        /// Clears ViewModel.ManagedLibraries before anything else, so after a failed, empty or
        /// offline load the list holds nothing or only the offline placeholder, never entries from
        /// an earlier load.
        /// </summary>
        private async Task LoadManagedLibrariesAsync()
        {
            IList<MLibrary> managedLibraries = new List<MLibrary>();

            ViewModel.ManagedLibraries.Clear();

            // When offline, no API call is made and a single placeholder LibraryEntry built from
            // decoded texts is shown instead.
            if (!Utils.isOnline)
            {
                ViewModel.ManagedLibraries.Add(new LibraryEntry(StringDecoder.GetString(-694650563), string.Empty, false, string.Empty, StringDecoder.GetString(-694656247), StringDecoder.GetString(-694665472), false, false, false, false, false, false, true, string.Empty, string.Empty, StringDecoder.GetString(-694665437), string.Empty, string.Empty));
                return;
            }

            // Both credentials are stored encrypted in the settings and decrypted on every load.
            string email = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
            string password = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);

            try
            {
                // With no stored email or password no call is made, managedLibraries stays empty and the list
                // ends up empty.
                if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password))
                {
                    managedLibraries = await APIFunctions.GetManagesLibrariesAsync(email, password);
                }
            }
            catch
            {
                // Any exception from the API call leaves the list empty, because it was already
                // cleared above.
                return;
            }

            // A null result and an empty list are both treated as "no libraries" and add nothing.
            if (managedLibraries != null && managedLibraries.Count > 0)
            {
                foreach (MLibrary library in managedLibraries)
                {
                    // The API's nullable flags _ischecked and _showmanagedlibinfobutton become
                    // false when null. The other boolean arguments are the same fixed values for
                    // every entry.
                    ViewModel.ManagedLibraries.Add(new LibraryEntry(
                        library._name,
                        string.Empty,
                        library._ischecked ?? false,
                        library._numdocs,
                        library._libtype,
                        library._description,
                        false,
                        false,
                        false,
                        false,
                        false,
                        library._showmanagedlibinfobutton ?? false,
                        true,
                        library._tooltext,
                        library._tooltext2,
                        library._tooltext3,
                        library._weblink,
                        library._sourcelicense));
                }
            }
        }
        #endregion Window Actions Commands

        #region Status Flyouts
        /// <summary>
        /// Returns true only after the library's list entry was deleted on the server, and every
        /// earlier exit returns false. The order is: name check, credentials, session check, fetch
        /// library info, optional confirmation, cloud file removal, entry removal.
        /// </summary>
        private async Task<bool> DeleteSharedLibraryAsync(string libraryName, bool confirm)
        {
            // A null or empty name returns false before any status text is set or any network call
            // is made.
            if (string.IsNullOrEmpty(libraryName))
            {
                return false;
            }

            ViewModel.FlyoutStatusInfo = Allanex.Application.Localization.Langugetag2("523#Updating list of shared libraries..");

            string email = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
            string pw = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);

            // Credentials must be set before the session check. SessionInfo.email is only read
            // after that check has succeeded.
            SelraNix.SetAllanexCredidentials(email, pw);

            bool creds = await SelraNix.GetValidSessionAsync();

            if (!creds)
            {
                // A failed session check shows a message box and returns false without touching
                // any library.
                System.Windows.MessageBox.Show(Allanex.Application.Localization.Langugetag2("525#Credential check failed.)"));
                return false;
            }

            ViewModel.FlyoutStatusInfo = Allanex.Application.Localization.Langugetag2("522#Retrieving available shared libraries");

            sharedlibinfoR result = await SelraNix.GetLibraryInfoRAsync(libraryName, SelraNix.SessionInfo.email);

            // No info for the name means there is nothing to delete, so false is returned with no
            // message.
            if (result == null)
            {
                return false;
            }

            bool proceed;
            // Passing confirm as false deletes without a prompt. With true, only a Yes answer goes
            // on.
            if (confirm)
            {
                proceed = MessageBox.Show(Allanex.Application.Localization.Langugetag2("1043#Are you sure?"), libraryName, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
            }
            else
            {
                proceed = true;
            }

            if (!proceed)
            {
                return false;
            }

            try
            {
                ViewModel.FlyoutStatusInfo = Allanex.Application.Localization.Langugetag2("523#Updating list of shared libraries..");

                // The stored download filename is decrypted with the library name before it is
                // used for deletion.
                string dlfilename = LibTools.DecryptFilename(result._dlfilename, result.LibName);

                ViewModel.FlyoutStatusInfo = Allanex.Application.Localization.Langugetag2("521#Retrieving available teamlibraries");
                // For team network libraries no cloud file is removed, only the list entry. For
                // other libraries a failed file delete only warns and still goes on to remove the
                // entry.
                if (!result.IsTeamNetworkLib)
                {
                    if (await SelraNix.FileDeleteAsync(dlfilename) == false)
                    {
                        System.Windows.MessageBox.Show(Allanex.Application.Localization.Langugetag2("524#Failed to removed the designated library from the Allanex  cloud"));
                    }
                }

                ViewModel.FlyoutStatusInfo = Allanex.Application.Localization.Langugetag2("520#Building status panel");

                // Removing the entry is the step that decides the result: if it fails, the method
                // returns false even when the file was removed.
                if (await SelraNix.Library_DeleteEntryTAsync(libraryName, SelraNix.SessionInfo.email) == false)
                {
                    System.Windows.MessageBox.Show(Allanex.Application.Localization.Langugetag2("526#Failed to removed the designated library list"));
                    return false;
                }
            }
            catch
            {
                // Any exception in the delete steps shows an error box and returns false.
                System.Windows.MessageBox.Show(Allanex.Application.Localization.Langugetag2("54#ERROR: cannot access credentials"));
                return false;
            }

            // The success text goes to StatusInfo, while progress went to FlyoutStatusInfo.
            ViewModel.StatusInfo = Allanex.Application.Localization.Langugetag2("519#Removed the designated library from your library");
            return true;
        }
        #endregion Status Flyouts

        #region Keyboard Events
        /*
         * Handle Focus on Search Bar
         */
        #region Query Event Handlers
        private async void tb_ctrlsearch_doubleclickH(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a left-button double-click acts. Other buttons return before the search box is
            // focused.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // e.Source must be a TextBlock whose DataContext is a string key. That key picks the
            // grouping action below.
            var groupKey = (string)((TextBlock)e.Source).DataContext;
            if (LibraryView.GroupDescriptions != null && groupKey != null)
            {
                // Switches the view to tab index 2 before grouping.
                ViewModel.VisibleTabIndex = 2;

                // When fewer documents are loaded than the central hit count, the rest are loaded
                // first, so grouping covers the whole result set.
                if (LibTools.LoadedDocsIncludingDoubles != LibTools.CentralresulthitsCount())
                {
                    await LoadRemainingResultsAsync();
                }

                // DeferRefresh holds back view refreshes until the block ends, so changes to
                // grouping and sorting cause a single refresh.
                using (LibraryView.DeferRefresh())
                {
                    switch (groupKey)
                    {
                        case "tbBLoc":
                            {
                                // Each grouping is added only once, so repeated double-clicks
                                // don't add it twice. Different keys stack: path then library name
                                // gives two-level grouping in that order.
                                if (LibraryView.GroupDescriptions.Contains(groupByPath))
                                {
                                    break;
                                }
                                LibraryView.GroupDescriptions.Add(groupByPath);
                                break;
                            }
                        case "tbLNam":
                            {
                                if (LibraryView.GroupDescriptions.Contains(groupByLibraryName))
                                {
                                    break;
                                }
                                LibraryView.GroupDescriptions.Add(groupByLibraryName);
                                break;
                            }
                        case "tbOOw":
                            {
                                if (LibraryView.GroupDescriptions.Contains(groupByOwner))
                                {
                                    break;
                                }
                                LibraryView.GroupDescriptions.Add(groupByOwner);
                                break;
                            }
                        case "btnGrpClr":
                            {
                                // Clearing removes all groupings and resets the sort to Score
                                // descending, the default order.
                                LibraryView.GroupDescriptions?.Clear();
                                LibraryView.SortDescriptions.Clear();
                                LibraryView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Score", ListSortDirection.Descending));
                                break;
                            }
                    }
                }
            }

            // Every double-click that passes the button check ends by putting the focus back on
            // the search box.
            SearchBox.Focus();
        }

        /// <summary>
        /// Asks the managed search API for at most limit articles matching query in library and
        /// maps each one to a ResultItem. It always returns a list, empty on short queries, missing
        /// credentials, an unexpected status or failure.
        /// </summary>
        private static async Task<List<LibTools.ResultItem>> SearchJournalArticlesAsync(string query, string library, int limit)
        {
            if (Allanex.Client.Properties.Settings.Default.DEBUG)
                MessageBox.Show(StringDecoder.GetString(-694668543) + query);

            List<LibTools.ResultItem> results = new List<LibTools.ResultItem>();

            // The hit count is reset first so an early return or failure never shows the count
            // from an earlier search.
            foundArticleHits = 0;

            // Queries under three characters, such as "ab", return the empty list without a
            // network call.
            if (query.Length < 3)
            {
                return results;
            }

            try
            {
                string email = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
                string pw = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW);

                // With no stored email or password the search returns the empty list and makes no
                // API call.
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pw))
                {
                    return results;
                }

                IAllanexJournalArticles response = await APIFunctions.GetManagedSearchAsync(library, query, limit, email, pw);

                // Items are built only when the status equals the expected decoded value and at
                // least one article came back. Otherwise the list stays empty and the hit count
                // stays 0.
                if (response.Status == StringDecoder.GetString(-694669100) && response.Articles.Count > 0)
                {
                    // When FoundHits is null, foundArticleHits stays 0 even though articles are
                    // returned.
                    if (response.FoundHits.HasValue)
                    {
                        foundArticleHits = response.FoundHits.Value;
                    }

                    foreach (_article article in response.Articles)
                    {
                        // Mapping is guarded per article, so an article that throws is dropped
                        // while the others are still added.
                        try
                        {
                            LibTools.ResultItem item = new LibTools.ResultItem();
                            item.LibraryType = StringDecoder.GetString(-694669091);
                            item.Type = (article.Openaccess.HasValue && article.Openaccess.Value)
                                ? StringDecoder.GetString(-694663696)
                                : StringDecoder.GetString(-694663703);
                            item.path = StringDecoder.GetString(-694671988) + article.Link;
                            item.File = article.Title;
                            item.LibraryName = article.Journal;
                            item.Author = article.Author;
                            item.MetaData = article.Keywords;
                            item.LuceneDocID = -1;

                            if (article.Score.HasValue)
                            {
                                item.Score = article.Score.Value;
                            }

                            // A link containing the decoded substring changes the item's type. The
                            // same test further down also decides the snippet.
                            if (article.Link.ToLowerInvariant().Contains(StringDecoder.GetString(-694669071)))
                            {
                                item.Type = StringDecoder.GetString(-694680971);
                            }

                            // Every item gets the shared ownerName value as its owner email.
                            item.OwnerEMail = ownerName;

                            // The full preview is turned into UTF-8 bytes (with 250000 passed to
                            // GetBytes) and stored compressed in item.enc. The shortened snippet
                            // below is separate.
                            byte[] previewBytes = Allanex.Indexing.Index.Provider.GetBytes(article.Preview, 250000, Encoding.UTF8);
                            item.enc = Allanex.Indexing.Index.Provider.Compress(previewBytes);

                            // Previews over 500 characters are cut at the last space within the
                            // first 500, then a decoded suffix is added. For example, if that
                            // space is at index 480, characters 0 to 479 are kept. With no space,
                            // all 500 are kept.
                            if (article.Preview.Length > 500)
                            {
                                string preview = article.Preview.Substring(0, 500);
                                int cut = preview.LastIndexOf(' ');
                                if (cut < 0)
                                {
                                    cut = preview.Length;
                                }
                                item.snippet = preview.Substring(0, cut) + StringDecoder.GetString(-694680742);
                            }
                            else
                            {
                                item.snippet = article.Preview;
                            }

                            // For matching links with a snippet over 20 characters, the API
                            // snippet replaces the preview text. A separator and the preview's
                            // first 300 characters, cut back to the last space, are then added to
                            // it.
                            if (article.Snippet != null && article.Snippet.Length > 20 && article.Link.ToLowerInvariant().Contains(StringDecoder.GetString(-694669071)))
                            {
                                item.snippet = article.Snippet;
                                string head = article.Preview.Substring(0, Math.Min(300, article.Preview.Length));
                                int headCut = head.LastIndexOf(' ');
                                if (headCut < 0)
                                {
                                    headCut = head.Length;
                                }
                                item.snippet = item.snippet + StringDecoder.GetString(-694680985) + head.Substring(0, headCut);
                            }

                            try
                            {
                                // A year that can't be parsed becomes 2000 and a month becomes 1,
                                // and the date is always the first of the month. A parsed but
                                // invalid value, such as month 13, makes the DateTime constructor
                                // throw and gives 1900-01-01 instead.
                                int year;
                                if (!int.TryParse(article.Year, out year))
                                {
                                    year = 2000;
                                }
                                int month;
                                if (!int.TryParse(article.Month, out month))
                                {
                                    month = 1;
                                }
                                item.LastModified = new DateTime(year, month, 1);
                            }
                            catch
                            {
                                item.LastModified = new DateTime(1900, 1, 1);
                            }

                            results.Add(item);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch
            {
                // A failure outside the per-article guard, such as in the API call, shows a
                // message and returns the items added so far.
                MessageBox.Show(StringDecoder.GetString(-694669085));
                return results;
            }

            return results;
        }

        #endregion


        #endregion
    }
}
