/*
 * Runs the queued network actions on shared collections, keeps the local collection files in line
 * with the view model's list, and shares a library with contacts. ProcessNetworkQueueItemAsync
 * maps each queued action to a single client call and reports failures in message boxes rather
 * than stopping the queue. SyncPediaFilesAsync deletes files on disk that match no listed
 * collection, then rewrites one file for each listed collection. ShareLibraryAsync runs a fixed
 * order of checks before it pushes contacts and, optionally, mails the new ones.
 * GetSharedContactsAsync also sets the static LastShareDate, which callers read after it
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using Allanex.Client;
using ProtoBuf;

namespace Shell
{

    public sealed partial class MainWindow2 : MetroWindow
    {
        /// <summary>
        /// Returns true for every known action, even when the client call fails, because the
        /// failure is shown to the user instead. It returns false only for an unlisted action or an
        /// exception in INSERTITEM. Exceptions from the other branches are not caught here and
        /// reach the caller.
        /// </summary>
        private async Task<bool> ProcessNetworkQueueItemAsync(AllanexPediaNetworkQueueItem queueItem)
        {
            switch (queueItem.QueueAction)
            {
                case actionType.DELETEPEDIA:
                    bool pediaDeleted = await SelraNix.AllanexPediaList_DeleteEntryT(queueItem.PediaName, queueItem.PediaOwner);
                    if (!pediaDeleted)
                    {
                        MessageBox.Show(StringDecoder.GetString(-694671241) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                    }
                    return true;
                case actionType.UPLOADPEDIA:
                    bool pediaSynced = await SyncPediaSharingAsync(queueItem.PediaName, queueItem.PediaOwner);
                    if (!pediaSynced)
                    {
                        MessageBox.Show(StringDecoder.GetString(-694671335) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                    }
                    return true;
                case actionType.DELETEPEDIAITEM:
                    bool pediaReadyForDelete = true;
                    // The owner comparison ignores case. When the current user owns the
                    // collection, the share-acceptance check is skipped and the delete goes ahead
                    // directly.
                    if (!string.Equals(MainWindow2.ownerName, queueItem.PediaOwner, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pediaReadyForDelete = await CheckShareAcceptedAsync(queueItem);
                    }

                    if (pediaReadyForDelete)
                    {
                        bool entryDeleted = await SelraNix.AllanexPediaEntry_Delete(queueItem.PediaName, queueItem.PediaOwner, queueItem.PediaFilePath, queueItem.PediaSearchTerm);
                        if (!entryDeleted)
                        {
                            MessageBox.Show(StringDecoder.GetString(-694671326) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                        }
                    }
                    else
                    {
                        MessageBox.Show(StringDecoder.GetString(-694670900) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                    }
                    return true;
                case actionType.INSERTITEM:
                    // Only this branch catches exceptions. It shows the innermost available
                    // message and returns false instead of true.
                    try
                    {
                        bool pediaReadyForInsert = true;
                        if (!string.Equals(MainWindow2.ownerName, queueItem.PediaOwner, StringComparison.InvariantCultureIgnoreCase))
                        {
                            pediaReadyForInsert = await CheckShareAcceptedAsync(queueItem);
                        }

                        if (pediaReadyForInsert)
                        {
                            bool itemInserted = await SelraNix.InsertOrUpdateSinglePediaItemAsync(queueItem.PediaName, queueItem.PediaOwner, queueItem.SearchResult);
                            if (!itemInserted)
                            {
                                MessageBox.Show(StringDecoder.GetString(-694670946) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                            }
                        }
                        else
                        {
                            MessageBox.Show(StringDecoder.GetString(-694670933) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(StringDecoder.GetString(-694670988) + (ex.InnerException ?? ex).Message);
                        return false;
                    }

                    return true;
                case actionType.REMOVEITEMSFORUSER:
                    bool entriesDeleted = await SelraNix.AllanexPediaList_DeleteEntriesFromSharerT(queueItem.PediaName, queueItem.PediaOwner, queueItem.PediaFilePath);
                    if (!entriesDeleted)
                    {
                        MessageBox.Show(StringDecoder.GetString(-694671174) + queueItem.PediaName + StringDecoder.GetString(-694671287) + queueItem.PediaOwner);
                    }
                    return true;
                case actionType.WITHDRAWUSERFROMSHAREDPEDIA:
                    bool userWithdrawn = await SelraNix.WithdrawUserFromSharedPedia(queueItem.PediaName, queueItem.PediaOwner, queueItem.PediaFilePath);
                    if (!userWithdrawn)
                    {
                        // Unlike the other branches, this message names the current user rather
                        // than the queued item's owner.
                        MessageBox.Show(StringDecoder.GetString(-694671135) + queueItem.PediaName + StringDecoder.GetString(-694671220) + MainWindow2.ownerName);
                    }
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs three phases, each in its own try block, so a failure in one phase still lets the
        /// later phases run. Orphans found before an enumeration error are still deleted.
        /// </summary>
        private async Task SyncPediaFilesAsync()
        {
            var orphanFiles = new List<string>();
            try
            {
                // The pattern limits which files count. Files that do not match it are never
                // touched.
                foreach (var filePath in Directory.EnumerateFiles(pediaFolderPath, StringDecoder.GetString(-694668122)))
                {
                    var matched = false;

                    foreach (var pedia in ViewModel.AllanexPedias)
                    {
                        // A collection with a blank owner or name can never claim a file, so it
                        // cannot protect one from deletion.
                        if (!string.IsNullOrWhiteSpace(pedia.Owner) && !string.IsNullOrWhiteSpace(pedia.Name))
                        {
                            // Matching is a lowercased substring test on the full path, including
                            // folders. For example, owner "ann" and name "notes" claim any path
                            // that contains both pieces of text anywhere.
                            if (filePath.ToLowerInvariant().Contains(pedia.Owner.ToLowerInvariant()) && filePath.ToLowerInvariant().Contains(pedia.Name.ToLowerInvariant()))
                            {
                                matched = true;
                                break;
                            }
                        }
                    }
                    // A file is an orphan only when no collection matched it.
                    if (!matched)
                    {
                        orphanFiles.Add(filePath);
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(StringDecoder.GetString(-694668198) + ex.Message, StringDecoder.GetString(-694668265));
            }
            try
            {

                // A delete that throws ends this loop. Any remaining orphans stay on disk until
                // the next run.
                foreach (var filePath in orphanFiles)
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            {

                MessageBox.Show(StringDecoder.GetString(-694668227), StringDecoder.GetString(-694668265));
            }

            try
            {


                foreach (var pedia in ViewModel.AllanexPedias)
                {
                    string pediaPath;
                    // One collection name gets a fixed file name. Every other collection is stored
                    // as owner, separator, name and extension.
                    if (pedia.Name == StringDecoder.GetString(-694667781))
                    {
                        pediaPath = Path.Combine(pediaFolderPath, StringDecoder.GetString(-694667799));
                    }
                    else
                    {
                        pediaPath = Path.Combine(pediaFolderPath, pedia.Owner + StringDecoder.GetString(-694673226) + pedia.Name + StringDecoder.GetString(-694673218));
                    }


                    // File.Create overwrites an existing file, so each listed collection's file is
                    // replaced with a fresh protobuf serialization of the view model object.
                    using (var stream = File.Create(pediaPath))
                    {
                        Serializer.Serialize(stream, pedia);
                    }

                }



            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringDecoder.GetString(-694668265));
            }
        }

        /// <summary>
        /// As an async void event handler, any exception from the open call is not returned to a
        /// caller.
        /// </summary>
        public async void OnDocumentItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel.SelectedDocListViewItem != null)
            {
                await OpenLibraryItemAsync(ViewModel.SelectedDocListViewItem, true);
            }
        }

        public async void OnAccountInfoClick(object sender, RoutedEventArgs e)
        {
            if (AppFlags.IsLoggedIn)
            {
                // The displayed text changes only when the request returns a non-empty string, so
                // a failed request leaves the previous text in place.
                string accountInfo = await RequestTrialAsync(StringDecoder.GetString(-694649586), StringDecoder.GetString(-694650150));
                if (!string.IsNullOrEmpty(accountInfo))
                {
                    ViewModel.AccountInfoText = accountInfo;
                }
            }
            else
            {
                // When the user is not logged in, a fixed string is passed to Process.Start
                // instead of requesting account info.
                Process.Start(StringDecoder.GetString(-694677529));
            }
        }

        /// <summary>
        /// Checks run in a fixed order: library name, library lookup, stored credentials and
        /// session, contact count, sharing limit, then the contact push. Each failed check returns
        /// false, and all but the blank-name check show a message first. contacts must not be null.
        /// It is reassigned to a deduplicated copy, so the caller's list is not changed.
        /// </summary>
        private async Task<bool> ShareLibraryAsync(string libraryName, List<string> contacts, bool sendNotification)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                return false;
            }

            // The lookup uses the session's current email and runs before the stored credentials
            // are applied below.
            var libraryInfo = await SelraNix.GetLibraryInfoRAsync(libraryName, SelraNix.SessionInfo.email);
            if (libraryInfo == null)
            {
                MessageBox.Show(StringDecoder.GetString(-694666240) + libraryName, StringDecoder.GetString(-694665781), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694675640);

            // Both credential values come from saved settings and are decrypted just before use.
            SelraNix.SetAllanexCredidentials(Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail), Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountPW));

            var sessionValid = await SelraNix.GetValidSessionAsync();
            if (!sessionValid)
            {
                MessageBox.Show(StringDecoder.GetString(-694675610), StringDecoder.GetString(-694665752));
                return false;
            }

            ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694665828);

            if (contacts.Count <= 0)
            {
                MessageBox.Show(StringDecoder.GetString(-694665793));
                return false;
            }

            // Distinct uses the default case-sensitive comparison, so addresses that differ only
            // in case both count toward the limit.
            contacts = contacts.Distinct().ToList();

            if (!CheckSharingLimit(0, contacts.Count, 0, StringDecoder.GetString(-694665858)))
            {
                MessageBox.Show(StringDecoder.GetString(-694665875) + (contacts.Count - 1) + StringDecoder.GetString(-694666542), StringDecoder.GetString(-694666589) + SelraNix.SessionInfo.role_allanex + StringDecoder.GetString(-694653425), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666683);

            var contactsPushed = await SelraNix.PushUpdatedContactsRAsync(libraryInfo, contacts);

            if (!contactsPushed)
            {
                MessageBox.Show(StringDecoder.GetString(-694666644), StringDecoder.GetString(-694666285));
                return false;
            }
            // With notification off, a successful push is the whole job.
            if (!sendNotification)
            {
                return true;
            }

            var senderEmail = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail);
            var knownContacts = GetContactEmails(MainWindow2.contactListPath);
            // Except uses the default comparison as well. A contact is left out only when it
            // exactly equals a trimmed, lowercased line of the local contact list.
            var recipients = contacts.Except(knownContacts).ToList();
            ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666298);
            string messageBody = StringDecoder.GetString(-694669592) + senderEmail + StringDecoder.GetString(-694666271) + libraryName + StringDecoder.GetString(-694666358) + libraryInfo.NumDocs + StringDecoder.GetString(-694666315);
            string messageSubject = StringDecoder.GetString(-694666321) + libraryName;
            // The mail call's result is not checked, so this method returns true once the contacts
            // were pushed.
            await EMailAPI.InfoEMail(recipients, messageBody, messageSubject, true);

            return true;
        }

        /// <summary>
        /// The addresses of the local contact list, one a line.
        /// </summary>
        private static IEnumerable<string> GetContactEmails(string path)
        {
            // A null, empty or missing path returns an empty list, so every contact counts as
            // unknown to the caller.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<string>();
            }
            return File.ReadAllLines(path).Select(line => line.Trim().ToLowerInvariant()).Where(line => line.Length > 0).ToList();
        }

        /// <summary>
        /// The contacts a library of this account is shared with, as the backend keeps them; LastShareDate
        /// gets the date of its last share, or empty when it is not shared.
        /// </summary>
        public static async Task<string> GetSharedContactsAsync(string libraryName)
        {
            // The lookup uses the session email, so it only finds libraries belonging to the
            // signed-in account.
            sharedlibinfoR libraryInfo = await SelraNix.GetLibraryInfoRAsync(libraryName, SelraNix.SessionInfo.email);
            if (libraryInfo == null)
            {
                // LastShareDate is shared static state. It is cleared on a failed lookup so a
                // caller never reads the date left over from an earlier library, and concurrent
                // calls overwrite each other's value.
                LastShareDate = string.Empty;
                return string.Empty;
            }
            LastShareDate = libraryInfo.LastModified;
            return libraryInfo.sharedwith;
        }
    }
}
