/*
 * Handles the window's pedia, map, thumbnail and library actions, reading and writing shared state
 * on ViewModel and reporting through message boxes, Metro dialogs and status text. Saving a search
 * result copies it into the selected Allanex-Pedia and, for shared pedias, queues an insert that
 * is sent at once when online. Library deletion closes the main index reader, removes the
 * library's folder and .xml file, then rebuilds and saves the index. Thumbnails are fetched by URL
 * and kept in cachedURLthumbnails, keyed by the URL without its ".thumbnail.jpg" suffix.
 */
using Ionic.Zip;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using static Allanex.Client.LibTools;
using Index = Allanex.Indexing.Index;

namespace Shell
{
    /// <summary>
    ///     Interaction logic for MainWindow2.xaml
    /// </summary>
    public sealed partial class MainWindow2 : MetroWindow
    {
        /// <summary>
        /// Polls every 500 ms for as long as SelraNix.downloadinprogress stays set. Example:
        /// 52,428,800 of 104,857,600 bytes shows "50%" and "50 mb".
        /// </summary>
        private async Task TrackDownloadProgressAsync(string archivePath, string libraryName, long fileSize, string fileSizeText)
        {
            // Progress comes from the archive's current length on disk, and the loop ends only
            // once the flag reads false.
            while (Allanex.Client.SelraNix.downloadinprogress)
            {
                var archiveFile = new FileInfo(archivePath);
                var downloadedBytes = archiveFile.Length;
                var percent = downloadedBytes / (double)fileSize * 100;
                ViewModel.FlyoutStatusInfo = "Download of '" + libraryName + Environment.NewLine +
                                             "Progress: " + percent.ToString("###.##") + "%  -  " +
                                             (downloadedBytes / 1024 / 1024) + "  mb of estimated " + fileSizeText;
                await Task.Delay(500);
            }
        }

        private async Task<BitmapImage> GetThumbnailFromURL(string url, int width)
        {
            // Stripping the suffix makes "x.png.thumbnail.jpg" and "x.png" share one cache key and
            // one fetch.
            var baseUrl = url.Replace(".thumbnail.jpg", string.Empty);
            if (cachedURLthumbnails.TryGetValue(baseUrl, out var cachedBitmap))
                return cachedBitmap;
            var thumbnailBytes = await WebThumbnails.GetURLThumbnail(baseUrl, width);

            // A failed fetch is not cached, so a later call for the same URL tries again.
            if (thumbnailBytes == null)
                return null;
            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(thumbnailBytes))
            {
                bitmap.BeginInit();
                bitmap.DecodePixelWidth = width;
                // OnLoad decodes the whole image during EndInit, which lets the stream be disposed
                // when the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }

            // If another call cached this key first, TryAdd keeps that entry while this call still
            // returns its own bitmap.
            cachedURLthumbnails.TryAdd(baseUrl, bitmap);
            return bitmap;
        }

        private async void AllanexMap_Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!Utils.isOnline)
            {
                MessageBox.Show("Cannot activate a Allanex Map while we're i offline mode.", "No-Can-Do, yo.",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Nothing happens while there are no result items.
            if (resultItems.Count <= 0) return;


            // With no map selected, the upload runs with null instead of a map.
            if (ViewModel.SelectedAllanexMap == null)
            {
                await MapFileManager.UploadMapAsync(true, null);

                return;
            }

            bool hasEncryptedEntries;
            using (var zip = ZipFile.Read(ViewModel.SelectedAllanexMap.Filename))
            {
                zip.Password = "Dummy Zip File";
                zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                // Any entry whose name contains ".ndx", in any letter case, blocks the upload
                // below.
                hasEncryptedEntries = zip.Any(ze => ze.FileName.ToLowerInvariant().Contains(".ndx"));
            }

            if (hasEncryptedEntries)
            {
                MessageBox.Show("Encrypted Allanex Maps (.ndx) are not supported yet.", "No-Can-Do, yo.",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await MapFileManager.UploadMapAsync(true, ViewModel.SelectedAllanexMap);
        }

        private async void AddAllanexPediaButton_Click(object sender, RoutedEventArgs e)
        {
            var nameSettings = new MetroDialogSettings
            {
                AffirmativeButtonText = "And that's what you shall call me, to be accepted",
                AnimateShow = true,
                AnimateHide = false,
                NegativeButtonText = "Cancel",
                ColorScheme = MetroDialogColorScheme.Accented
            };

            var pediaName = await this.ShowInputAsync("Allanex", "Pick a name for the new Allanex-Pedia", nameSettings);
            // A null name means the input dialog was dismissed, so no pedia is created.
            if (pediaName == null) return;


            var copySettings = new MetroDialogSettings
            {
                AffirmativeButtonText = "Yep, copy items",
                NegativeButtonText = "No, go ahead",
                FirstAuxiliaryButtonText = "Cancel",
                AnimateShow = false,
                AnimateHide = true,
                ColorScheme = MetroDialogColorScheme.Accented
            };

            var answer = await this.ShowMessageAsync(pediaName,
                "There are already items in your personal pool of knowledge, aka Allanex-Pedia.\r\n\r\nDo you want to copy the contents of the default Allanex-Pedia to the newly create Allanex-Pedia?",
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, copySettings);


            // Cancel returns before any Allanex-Pedia is created. "No" creates an empty one.
            if (answer == MessageDialogResult.FirstAuxiliary)
                return;


            var newPedia = new AllanexPedia();
            newPedia.Name = pediaName;
            newPedia.Owner = ownerName;
            // Items are copied from AllanexPedias[0] as clones, so the two lists share no items.
            if (answer == MessageDialogResult.Affirmative)
                // Add all items from the current Default-Allanex-Pedia to the newly created one (deep copy, not by reference)
                foreach (var sourceItem in ViewModel.AllanexPedias[0].NogglepediaList)
                {
                    var copy = (ResultItem)sourceItem.Clone();
                    newPedia.NogglepediaList.Add(copy);
                }

            // Name and Owner are set before the pedia joins the list, and selecting it afterwards
            // makes it the target of later saves.
            ViewModel.AllanexPedias.Add(newPedia);

            ViewModel.SelectedAllanexPedia = newPedia;
        }

        internal async void SaveToAllanexPediaButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedAllanexPedia == null)
            {
                MessageBox.Show("Select a Allanex-Pedia first!", "You can't do that, yo.");
                return;
            }

            // Only the single SelectedItem is saved, even when several rows are selected; a cast
            // failure ends the handler quietly.
            if (ResultsList.SelectedItems.Count <= 0) return;

            ResultItem selected = null;
            try
            {
                selected = (ResultItem)ResultsList.SelectedItem;
            }
            catch
            {
                return;
            }

            if (selected == null) return;

            // && binds tighter than ||, so a match is the same file, owner email and size, or the
            // same path, or the same file, modified time and size.
            foreach (var existing in ViewModel.SelectedAllanexPedia.NogglepediaList)
                if (existing.File == selected.File && existing.OwnerEMail == selected.OwnerEMail && existing.Size == selected.Size ||
                    existing.path == selected.path || existing.File == selected.File && existing.LastModified == selected.LastModified &&
                    existing.Size == selected.Size)
                {
                    ViewModel.StatusInfoRight = "Recommendation of " + existing.File.Substring(0, Math.Min(existing.File.Length, 2)) + " already added by: " + existing.addedBy;
                    return;
                }

            var luceneDocId = selected.LuceneDocID;
            // An item needs either embedded content or a valid index document id, because content
            // is taken from one of these below.
            if (luceneDocId < 0 && selected.enc == null)
            {
                MessageBox.Show("Sorry, can't add unincluded item: " + selected.File);
                return;
            }

            byte[] content = null;
            if (selected.enc != null)
                content = selected.enc;
            else if (luceneDocId >= 0 && selected.enc == null) content = IndexTools.GetEncTextDoc(luceneDocId);

            // Content shorter than 5 bytes is treated as empty.
            if (content == null || content.Length < 5)
            {
                MessageBox.Show("Text content of the searchresult is empty." + selected.File);
                return;
            }

            var preview = Index.Provider.Decompress(content);
            // The preview keeps at most 155 characters and always ends in "[...]", e.g. a
            // 400-character text becomes 155 characters plus "[...]".
            preview = preview.Substring(0, Math.Min(preview.Length, 155)) + "[...]";
            // Compressed content over 800000 bytes is decompressed, passed through GetBytes with
            // an 800000 limit, and compressed again before storing.
            if (content.Length > 800000)
                content = Index.Provider.Compress(Index.Provider.GetBytes(Index.Provider.Decompress(content),
                    800000, Encoding.UTF8));
            var item = (ResultItem)selected.Clone();
            item.enc = content;
            preview = Regex.Replace(preview, @"\s+", " ").Trim(IndexTools.trimChars);
            item.pediapreview = preview;
            item.addedBy = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail).ToLowerInvariant();
            // Setting -1 for the id and score detaches the stored copy from the local index, so
            // later saves of it take the embedded-content branch.
            item.LuceneDocID = -1;
            item.Score = -1;

            ViewModel.SelectedAllanexPedia.NogglepediaList.Add(item);

            ViewModel.StatusInfoRight = "Recommended " + item.File.Substring(0, Math.Min(item.File.Length, 2)) + "[...]";

            if (ViewModel.SelectedAllanexPedia.IsShared)
            {
                // Shared pedias get a clone of the item in the network queue, so the queued copy
                // and the list entry stay separate objects.
                var queueItem = new AllanexPediaNetworkQueueItem();
                queueItem.QueueAction = actionType.INSERTITEM;
                queueItem.PediaName = ViewModel.SelectedAllanexPedia.Name;
                queueItem.PediaOwner = ViewModel.SelectedAllanexPedia.Owner;
                queueItem.PediaFilePath = item.addedBy;
                queueItem.PediaSearchTerm = item.path;
                queueItem.SearchResult = (ResultItem)item.Clone();
                AllanexPediaNetworkState.Enqueue(queueItem);

                // While offline the insert stays in the queue and the item is only in the local
                // list.
                if (Utils.isOnline)
                    await FlushNetworkQueueAsync(false);
            }
        }

        private async void OnDeleteLibraryClick(object sender, RoutedEventArgs e)
        {
            // A sender whose DataContext is not a LibraryEntry yields a null name, and
            // DeleteLibraryAsync then returns false without asking.
            await DeleteLibraryAsync((((FrameworkElement)sender).DataContext as LibraryEntry)?.Name, false);
        }

        private async Task<bool> DeleteLibraryAsync(string libName, bool skipPrompt)
        {
            if (libName == null)
                return false;

            if (!skipPrompt)
            {
                var answer = await this.ShowMessageAsync("Delete library",
                    "Do you really want to remove the library '" + libName + "' from your search index?",
                    MessageDialogStyle.AffirmativeAndNegative);

                // Only an explicit Negative answer cancels; any other result goes on to delete.
                if (answer == MessageDialogResult.Negative)
                    return false;
            }

            // The main reader and searcher are closed before deleting, since an open index reader
            // can hold the library's files.
            LibTools.CloseMainIndexReaderSearcher();
            var path = Settings.Default.IndexFolder + @"\" + libName;
            try
            {
                // A failed folder delete returns before the .xml file is touched.
                DeleteFolderSafe(path);
            }
            catch
            {
                MessageBox.Show("Couldn't delete the index folder of this library.", "No-Can-Do, yo.");
                return false;
            }

            try
            {
                path = Settings.Default.IndexFolder + @"\" + libName + ".xml";
                File.Delete(path);
            }
            catch
            {
                MessageBox.Show("Couldn't delete the description file of this library.");
                return false;
            }

            // The library list is flagged for refresh, and the selection and index are rebuilt and
            // saved only after both deletes succeed.
            LibTools.AvailableLibsUpdate = true;
            SaveSelectedLibraries();
            await RebuildIndexAsync();
            await SaveIndexAsync();

            // With skipPrompt set the removal also leaves the status text unchanged.
            if (!skipPrompt)
                ViewModel.StatusInfo = "Library '" + libName + "' was removed.";

            return true;
        }
    }
}
