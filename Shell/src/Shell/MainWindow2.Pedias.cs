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
        private async Task WaitForDED(string archivePath, string pediaName, long fileSize, string fileSizeText)
        {
            while (Allanex.Client.SelraNix.downloadinprogress)
            {
                // A new FileInfo is made on each pass because FileInfo caches Length when it is
                // first read.
                var fi1 = new FileInfo(archivePath);
                var fs = fi1.Length;
                // The cast to double keeps the division from truncating to 0 before the percentage
                // is taken.
                var wp = fs / (double)fileSize * 100;
                ViewModel.FlyoutStatusInfo = "Download of '" + pediaName + Environment.NewLine +
                                             "Progress: " + wp.ToString("###.##") + "%  -  " +
                                             (fs / 1024 / 1024) + "  mb of estimated " + fileSizeText;
                await Task.Delay(500);
            }
        }

        private async Task<BitmapImage> GetThumbnailFromURL(string url, int width)
        {
            // The cache key is the base URL, so "x.png.thumbnail.jpg" and "x.png" share one entry.
            var url2 = url.Replace(".thumbnail.jpg", string.Empty);
            if (cachedURLthumbnails.TryGetValue(url2, out var bicachevalue))
                return bicachevalue;
            var bytearr = await WebThumbnails.GetURLThumbnail(url2, width);

            // A null fetch is not cached, so the same URL is fetched again on the next call.
            if (bytearr == null)
                return null;
            var bi = new BitmapImage();
            using (var ms = new MemoryStream(bytearr))
            {
                bi.BeginInit();
                bi.DecodePixelWidth = width;
                // OnLoad decodes fully inside EndInit, so the bitmap still works after the stream
                // is disposed.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }

            // If the key is already present, the existing entry is kept, but this call still
            // returns its own bitmap.
            cachedURLthumbnails.TryAdd(url2, bi);
            return bi;
        }

        private async void AllanexMap_Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!Utils.isOnline)
            {
                MessageBox.Show("Cannot activate a Allanex Map while we're i offline mode.", "No-Can-Do, yo.",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (resultItems.Count <= 0) return;


            if (ViewModel.SelectedAllanexMap == null)
            {
                // With no map selected, the upload gets null instead of a map.
                await MapFileManager.UploadMapAsync(true, null);

                return;
            }

            bool hasEncryptedEntries;
            using (var zip = ZipFile.Read(ViewModel.SelectedAllanexMap.Filename))
            {
                zip.Password = "Dummy Zip File";
                zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                // A map counts as encrypted when any entry name contains ".ndx", in any letter
                // case.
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
            var mdss = new MetroDialogSettings
            {
                AffirmativeButtonText = "And that's what you shall call me, to be accepted",
                AnimateShow = true,
                AnimateHide = false,
                NegativeButtonText = "Cancel",
                ColorScheme = MetroDialogColorScheme.Accented
            };

            var newpedianame = await this.ShowInputAsync("Allanex", "Pick a name for the new Allanex-Pedia", mdss);
            if (newpedianame == null) return;


            var mds = new MetroDialogSettings
            {
                AffirmativeButtonText = "Yep, copy items",
                NegativeButtonText = "No, go ahead",
                FirstAuxiliaryButtonText = "Cancel",
                AnimateShow = false,
                AnimateHide = true,
                ColorScheme = MetroDialogColorScheme.Accented
            };

            var r = await this.ShowMessageAsync(newpedianame,
                "There are already items in your personal pool of knowledge, aka Allanex-Pedia.\r\n\r\nDo you want to copy the contents of the default Allanex-Pedia to the newly create Allanex-Pedia?",
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, mds);


            // Cancel returns before any Allanex-Pedia is created. "No" creates an empty one.
            if (r == MessageDialogResult.FirstAuxiliary)
                return;


            var np = new AllanexPedia();
            np.Name = newpedianame;
            np.Owner = ownerName;
            // Items are copied from AllanexPedias[0] as clones, so the two lists share no items.
            if (r == MessageDialogResult.Affirmative)
                // Add all items from the current Default-Allanex-Pedia to the newly created one (deep copy, not by reference)
                foreach (var itm in ViewModel.AllanexPedias[0].NogglepediaList)
                {
                    var ri = new ResultItem();
                    ri = (ResultItem)itm.Clone();
                    np.NogglepediaList.Add(ri);
                }

            ViewModel.AllanexPedias.Add(np);

            ViewModel.SelectedAllanexPedia = np;
        }

        internal async void SaveToAllanexPediaButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedAllanexPedia == null)
            {
                MessageBox.Show("Select a Allanex-Pedia first!", "You can't do that, yo.");
                return;
            }

            if (ResultsList.SelectedItems.Count <= 0) return;

            ResultItem toadd = null;
            try
            {
                // If the selection is not a ResultItem, the click is ignored.
                toadd = (ResultItem)ResultsList.SelectedItem;
            }
            catch
            {
                return;
            }

            if (toadd == null) return;

            // An item is a duplicate if it has the same File, OwnerEMail and Size, or the same
            // path, or the same File, LastModified and Size.
            foreach (var ri in ViewModel.SelectedAllanexPedia.NogglepediaList)
                if (ri.File == toadd.File && ri.OwnerEMail == toadd.OwnerEMail && ri.Size == toadd.Size ||
                    ri.path == toadd.path || ri.File == toadd.File && ri.LastModified == toadd.LastModified &&
                    ri.Size == toadd.Size)
                {
                    ViewModel.StatusInfoRight = "Recommendation of " + ri.File.Substring(0, Math.Min(ri.File.Length, 2)) + " already added by: " + ri.addedBy;
                    return;
                }

            var luceneDocId = toadd.LuceneDocID;
            // Content must come from stored bytes or from a valid index document id.
            if (luceneDocId < 0 && toadd.enc == null)
            {
                MessageBox.Show("Sorry, can't add unincluded item: " + toadd.File);
                return;
            }

            byte[] doccontents = null;
            if (toadd.enc != null)
                doccontents = toadd.enc;
            else if (luceneDocId >= 0 && toadd.enc == null) doccontents = IndexTools.GetEncTextDoc(luceneDocId);

            // Content shorter than 5 bytes is treated as empty.
            if (doccontents == null || doccontents.Length < 5)
            {
                MessageBox.Show("Text content of the searchresult is empty." + toadd.File);
                return;
            }

            var preview = Index.Provider.Decompress(doccontents);
            preview = preview.Substring(0, Math.Min(preview.Length, 155)) + "[...]";
            // Content over 800000 bytes is decompressed, passed through GetBytes with that limit
            // and compressed again.
            if (doccontents.Length > 800000)
                doccontents = Index.Provider.Compress(Index.Provider.GetBytes(Index.Provider.Decompress(doccontents),
                    800000, Encoding.UTF8));
            // The stored item is a clone, so the item in the results list is left unchanged.
            var item = (ResultItem)toadd.Clone();
            item.enc = doccontents;
            preview = Regex.Replace(preview, @"\s+", " ").Trim(IndexTools.trimChars);
            item.pediapreview = preview;
            item.addedBy = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail).ToLowerInvariant();
            // The stored copy has no index id or score. Its content travels in enc instead.
            item.LuceneDocID = -1;
            item.Score = -1;

            ViewModel.SelectedAllanexPedia.NogglepediaList.Add(item);

            ViewModel.StatusInfoRight = "Recommended " + item.File.Substring(0, Math.Min(item.File.Length, 2)) + "[...]";

            if (ViewModel.SelectedAllanexPedia.IsShared)
            {
                var npqi = new AllanexPediaNetworkQueueItem();
                npqi.QueueAction = actionType.INSERTITEM;
                npqi.PediaName = ViewModel.SelectedAllanexPedia.Name;
                npqi.PediaOwner = ViewModel.SelectedAllanexPedia.Owner;
                // PediaFilePath carries the adder's e-mail and PediaSearchTerm carries the item
                // path.
                npqi.PediaFilePath = item.addedBy;
                npqi.PediaSearchTerm = item.path;
                npqi.SearchResult = (ResultItem)item.Clone();
                AllanexPediaNetworkState.Enqueue(npqi);

                // Offline, the item stays in the queue and is not sent.
                if (Utils.isOnline)
                    await FlushNetworkQueueAsync(false);
            }
        }

        private async void OnDeleteLibraryClick(object sender, RoutedEventArgs e)
        {
            await DeleteLibraryAsync((((FrameworkElement)sender).DataContext as LibraryEntry)?.Name, false);
        }

        private async Task<bool> DeleteLibraryAsync(string libName, bool skipPrompt)
        {
            if (libName == null)
                return false;

            if (!skipPrompt)
            {
                var mdr0 = await this.ShowMessageAsync("Delete library",
                    "Do you really want to remove the library '" + libName + "' from your search index?",
                    MessageDialogStyle.AffirmativeAndNegative);

                // Only an explicit Negative answer stops the deletion.
                if (mdr0 == MessageDialogResult.Negative)
                    return false;
            }

            // The main reader and searcher are closed before the library folder is removed.
            LibTools.CloseMainIndexReaderSearcher();
            var path = Settings.Default.IndexFolder + @"\" + libName;
            try
            {
                DeleteFolderSafe(path);
            }
            catch
            {
                MessageBox.Show("Couldn't delete the index folder of this library.", "No-Can-Do, yo.");
                return false;
            }

            try
            {
                // This runs only after the folder is deleted. If the folder delete fails, the .xml
                // file remains.
                path = Settings.Default.IndexFolder + @"\" + libName + ".xml";
                File.Delete(path);
            }
            catch
            {
                MessageBox.Show("Couldn't delete the description file of this library.");
                return false;
            }

            LibTools.AvailableLibsUpdate = true;
            SaveSelectedLibraries();
            await RebuildIndexAsync();
            await SaveIndexAsync();

            // When skipPrompt is set, the status message is also skipped.
            if (!skipPrompt)
                ViewModel.StatusInfo = "Library '" + libName + "' was removed.";

            return true;
        }
    }
}
