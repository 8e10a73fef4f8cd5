/*
 * Shows a WPF tree with two roots, Favorites and Computer, and loads folders lazily: each folder
 * node starts with a null child as a placeholder, and expanding the node replaces it with the
 * node's visible subfolders. Favorites come from the .lnk targets in the Links known folder plus
 * the OneDrive folder. Computer holds the ready drives, polled at start and every 20 seconds, and
 * each drive has a watcher whose folder changes are applied on the control's thread. Two
 * dictionaries map full paths to loaded nodes, which PrepareSelectedFolder uses to expand down to
 * given folders and select them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Allanex.Client.Helpers;
using Allanex.Client.Models;
using Allanex.Client.Properties;
using Syroot.Windows.IO;

namespace Allanex.Client
{
    [TemplatePart(Name = PartTreeview, Type = typeof(TreeView))]
    public class DirectoryTreeView : Control
    {
        /// <summary>
        /// Name of the TreeView the control template must hold; OnApplyTemplate looks it up and
        /// binds the root items to it.
        /// </summary>
        const string PartTreeview = "PART_DirectoryTree";
        public TreeView _treeview;
        public ProgressRing _ProgressRing;
        public StackPanel _ProgressPanel;
        /// <summary>
        /// Root node for the logical drives; its children are added and removed by
        /// PollLogicalDrives.
        /// </summary>
        private readonly DirectoryTreeItem _computer = new DirectoryTreeItem(null, "Computer")
            { IsExpanded = true, Children = new ObservableCollection<DirectoryTreeItem>() };

        /// <summary>
        /// Root node for favourite folders; its children follow the Favorites collection through
        /// FavoritesOnCollectionChanged.
        /// </summary>
        private readonly DirectoryTreeItem _favorites = new DirectoryTreeItem(null, "Favorites")
            { IsExpanded = true, Children = new ObservableCollection<DirectoryTreeItem>() };

        /// <summary>
        /// The two roots, Favorites first, bound as the tree's ItemsSource.
        /// </summary>
        private readonly ObservableCollection<DirectoryTreeItem> _rootItems = new ObservableCollection<DirectoryTreeItem>();

        /// <summary>
        /// One watcher per drive added by PollLogicalDrives, disposed and dropped when that drive
        /// leaves the list.
        /// </summary>
        private readonly List<DirectoryWatcher> _watchers = new List<DirectoryWatcher>();
        /// <summary>
        /// Adding, removing or clearing paths here adds or drops the matching nodes under the
        /// Favorites root.
        /// </summary>
        public ObservableCollection<string> Favorites { get; private set; }
        /// <summary>
        /// Full path to node for everything created under Favorites so far: the favourites
        /// themselves and the folders loaded below them. The default comparer is used, so lookups
        /// are case sensitive.
        /// </summary>
        private readonly Dictionary<string, DirectoryTreeItem> _favoritesDictionary = new Dictionary<string, DirectoryTreeItem>();
        /// <summary>
        /// Full path to node for drives and loaded folders under Computer; a folder has a key only
        /// once its parent has been expanded.
        /// </summary>
        private readonly Dictionary<string, DirectoryTreeItem> _computerDictionary = new Dictionary<string, DirectoryTreeItem>();
        /// <summary>
        /// Expands the tree down to each given folder and marks its node selected, trying Computer
        /// before Favorites. Network-share paths, and paths whose Computer walk falls short and
        /// that lie under no favourite, are skipped without a message; other unreachable paths get
        /// a message box. The method holds no await, so it runs to completion synchronously on the
        /// calling thread.
        /// </summary>
        public async Task PrepareSelectedFolder(List<string> selectedFolders)
        {
            // The progress panel is an optional template part, so it is null-checked; the tree is
            // dimmed while the paths are handled and restored at the end.
            if (_ProgressPanel != null) _ProgressPanel.Visibility = Visibility.Visible;
            _treeview.Opacity = 0.2;
            foreach (string folderPath in selectedFolders)
            {

                DirectoryInfo folder = new DirectoryInfo(folderPath);
                // Paths that do not exist are reported and skipped.
                if (folder == null || !folder.Exists)
                {
                    if (folder != null) MessageBox.Show("Not able to re-select path: " + folder.FullName);
                    continue;
                }

                // A node that is already loaded is selected directly, favourites first.
                if (_favoritesDictionary.ContainsKey(folder.FullName))
                {
                    _favoritesDictionary[folder.FullName].mIsSelected = true;
                    continue;
                }

                if (_computerDictionary.ContainsKey(folder.FullName))
                {
                    _computerDictionary[folder.FullName].mIsSelected = true;
                    continue;
                }

                // Ancestors are stacked from the parent upward until one already has a node under
                // Computer, so popping them later runs from that node down toward the folder.
                Stack<DirectoryInfo> ancestors = new Stack<DirectoryInfo>();
                // put the parent chain onto a stack
                DirectoryInfo ancestor = folder.Parent;
                // A folder with no parent is a root that has no node, so there is nothing to
                // expand toward it.
                if (ancestor == null)
                {
                    MessageBox.Show("Not able to re-select folder:" + folder.FullName);
                    continue;
                }
                // if the selected folder is on a remote computer then we just dont do anything
                if (ancestor.FullName.StartsWith(@"\\"))
                {
                    continue;
                }

                ancestors.Push(ancestor);
                bool notfound = true;
                bool error = false;
                while (notfound)
                {
                    if (_computerDictionary.ContainsKey(ancestor.FullName)) notfound = false;
                    else
                    {
                        ancestor = ancestor.Parent;
                        // Reaching the top of the path without a keyed ancestor means its drive is
                        // not in the tree.
                        if (ancestor == null)
                        {
                            error = true;
                            break;

                        }
                        ancestors.Push(ancestor);
                    }
                }
                if (error)
                {
                    MessageBox.Show("Not able to re-select path: " + folder.FullName);
                    continue;
                }

                // Worked example: selecting C:\A\B\C with only C:\ keyed stacks C:\A\B, C:\A and
                // C:\. Popping C:\ loads C:\A, popping C:\A loads C:\A\B, and popping C:\A\B loads
                // C:\A\B\C, which the check below then selects. A level without a key, such as a
                // hidden folder that expansion left out, is passed over, and so is every level
                // below it.
                while (ancestors.Count > 0)
                {
                    DirectoryInfo level = ancestors.Pop();
                    if (_computerDictionary.ContainsKey(level.FullName))
                    {
                        DirectoryTreeItem diritem = _computerDictionary[level.FullName];
                        // ExpandTree runs before the next pop so this level's children and their
                        // keys exist when the next level is looked up; it returns early on a node
                        // whose children are already loaded.
                        ExpandTree(diritem);
                        diritem.IsExpanded = true;
                    }
                }

                if (_computerDictionary.ContainsKey(folder.FullName))
                {
                    _computerDictionary[folder.FullName].mIsSelected = true;
                    continue;
                }
                // The Computer walk did not reach the folder, so the same climb is repeated
                // against the Favorites dictionary.
                ancestors.Clear();
                ancestor = folder.Parent;
                if (ancestor == null)
                {
                    MessageBox.Show("Not able to re-select path: " + folder.FullName);
                    continue;
                }

                ancestors.Push(ancestor);
                notfound = true;
                error = false;
                while (notfound)
                {
                    if (_favoritesDictionary.ContainsKey(ancestor.FullName)) notfound = false;
                    else
                    {
                        ancestor = ancestor.Parent;
                        if (ancestor == null)
                        {
                            error = true;
                            break;

                        }
                        ancestors.Push(ancestor);
                    }
                }
                // No favourite lies above the folder; this case is skipped without a message.
                if (error)
                {
                    continue;
                }

                while (ancestors.Count > 0)
                {
                    DirectoryInfo level = ancestors.Pop();
                    if (_favoritesDictionary.ContainsKey(level.FullName))
                    {
                        DirectoryTreeItem diritem = _favoritesDictionary[level.FullName];
                        ExpandTree(diritem);
                        diritem.IsExpanded = true;
                    }
                }

                if (_favoritesDictionary.ContainsKey(folder.FullName))
                {
                    _favoritesDictionary[folder.FullName].mIsSelected = true;
                    continue;
                }

                // The folder was reached under neither root, for example because an ancestor is
                // hidden or system and was never loaded.
                MessageBox.Show("Not able to re-select path: " + folder.FullName);
            }
            if (_ProgressPanel != null) _ProgressPanel.Visibility = Visibility.Hidden;
            _treeview.Opacity = 1.0;
        }
        /// <summary>
        /// Starts with an empty handler, so raising the event needs no null check.
        /// </summary>
        public event EventHandler<FolderSelectedArgs> FolderSelected = delegate { };

        public DirectoryTreeView()
        {
            // The handler is attached before any path is added, so each favourite found below
            // builds its node as it is added.
            Favorites = new ObservableCollection<string>();
            Favorites.CollectionChanged += FavoritesOnCollectionChanged;

            // Get the favorite links .lnk in the favorites and convert to string add to favorites
            KnownFolder links = new KnownFolder(KnownFolderType.Links);
            string linksFolder = links.Path;

            try
            {
                // Each shortcut's target is added once; a shortcut whose target could not be read
                // yields an empty string and is skipped.
                string[] linkFiles = System.IO.Directory.GetFiles(linksFolder, "*.lnk");
                foreach (string filename in linkFiles)
                {
                    string target = GetShortcutTarget(filename);
                    if (!string.IsNullOrWhiteSpace(target) && Favorites.All(f => f != target)) Favorites.Add(target);
                }
                KnownFolder onedrive = new KnownFolder(KnownFolderType.SkyDrive);
                string pathOneDrive = onedrive.Path;
                // The OneDrive folder is added unless its path is empty, already listed, or holds
                // the text exception in any letter case. A failure anywhere in this block ends in
                // the message below, and favourites added before it stay.
                if (!pathOneDrive.ToLowerInvariant().Contains("exception") && !String.IsNullOrEmpty(pathOneDrive) && Favorites.All(f => f != pathOneDrive)) Favorites.Add(pathOneDrive);
            }
            catch (Exception e)
            {
                MessageBox.Show("Favorite Links Error for " + linksFolder + " -- " + e.Message);
            }
            // Field initializers have already built both roots, so the favourite nodes added above
            // are in place before the roots are bound.
            _rootItems.Add(_favorites);
            _rootItems.Add(_computer);

            _favorites.Image = IconResolver.ToImageSource(Properties.Resources.Favorites);
            _computer.Image = IconResolver.ToImageSource(Properties.Resources.Data_Information);


            // Drives are loaded once now. This DispatcherTimer constructor starts the timer at
            // once on this control's dispatcher, so the Tick handler re-polls the drives every 20
            // seconds on the UI thread.
            PollLogicalDrives();
            new DispatcherTimer(TimeSpan.FromSeconds(20), DispatcherPriority.DataBind, (s, a) => { }, Dispatcher).Tick += (sender, args) =>
            {
                PollLogicalDrives();
            };
        }

        ~DirectoryTreeView()
        {
        }

        static DirectoryTreeView()
        {
            // Makes WPF look up the default style keyed by this type, whose template is expected
            // to hold the tree part.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DirectoryTreeView), new FrameworkPropertyMetadata(typeof(DirectoryTreeView)));
        }

        /// <summary>
        /// Reads the target path of a Windows shell link by walking its binary layout: the flags at
        /// offset 0x14, the optional ID list after the 0x4C-byte header, then the file location
        /// structure that holds the base path. Returns an empty string when the file is not a .lnk
        /// or anything fails while reading.
        /// </summary>
        private string GetShortcutTarget(string file)
        {
            try
            {
                if (System.IO.Path.GetExtension(file).ToLower() != ".lnk")
                {
                    throw new Exception("Supplied file must be a .LNK file");
                }

                // The stream is closed when the using block disposes the BinaryReader that wraps
                // it.
                FileStream fileStream = System.IO.File.Open(file, FileMode.Open, FileAccess.Read);
                using (System.IO.BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileStream.Seek(0x14, SeekOrigin.Begin);     // Seek to flags
                    uint flags = fileReader.ReadUInt32();        // Read flags
                    if ((flags & 1) == 1)
                    {                      // Bit 1 set means we have to
                                           // skip the shell item ID list
                        fileStream.Seek(0x4c, SeekOrigin.Begin); // Seek to the end of the header
                        uint idListLength = fileReader.ReadUInt16();   // Read the length of the Shell item ID list
                        fileStream.Seek(idListLength, SeekOrigin.Current); // Seek past it (to the file locator info)
                    }

                    long fileInfoStartsAt = fileStream.Position; // Store the offset where the file info
                                                                 // structure begins
                    uint totalStructLength = fileReader.ReadUInt32(); // read the length of the whole struct
                    // Skips the three 4-byte fields that lie between the structure length and the
                    // base path offset.
                    fileStream.Seek(0xc, SeekOrigin.Current); // seek to offset to base pathname
                    // Worked example: with the structure starting at 100, a length of 80 and a
                    // base path offset of 45, reading starts at 145 and takes 180 - 145 - 2 = 33
                    // bytes.
                    uint basePathOffset = fileReader.ReadUInt32();   // read offset to base pathname
                                                                 // the offset is from the beginning of the file info struct (fileInfoStartsAt)
                    fileStream.Seek((fileInfoStartsAt + basePathOffset), SeekOrigin.Begin); // Seek to beginning of
                                                                                        // base pathname (target)
                    long pathLength = (totalStructLength + fileInfoStartsAt) - fileStream.Position - 2; // read
                                                                                                        // the base pathname. I don't need the 2 terminating nulls.
                    // The base path is stored in the system code page, so its bytes are decoded with it.
                    string basePath = System.Text.Encoding.Default.GetString(fileReader.ReadBytes((int)pathLength));
                    // When the block holds more than the base path, firstPart is the text before the
                    // first double NUL, and secondPart is the text after the NUL that ends the first \\
                    // name found after it. The two are joined as they stand.
                    int doubleNullIndex = basePath.IndexOf("\0\0");
                    if (doubleNullIndex > -1)
                    {
                        int secondPartStart = basePath.IndexOf(@"\\", doubleNullIndex + 2) + 2; // in case a second part exists
                        secondPartStart = basePath.IndexOf('\0', secondPartStart) + 1;
                        string firstPart = basePath.Substring(0, doubleNullIndex);
                        string secondPart = basePath.Substring(secondPartStart);
                        return firstPart + secondPart;
                    }
                    else return basePath;
                }
            }
            catch
            {
                return ""; // Could not be resolved
            }
        }
        public override void OnApplyTemplate()
        {
            // If the template lacks the part, nothing is bound or hooked.
            _treeview = GetTemplateChild(PartTreeview) as TreeView;
            if (_treeview != null)
            {
                _treeview.ItemsSource = _rootItems;
                // Expanded is a bubbling routed event, so one handler on the TreeView catches the
                // expansion of every nested item.
                _treeview.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(NodeExpanded));
                _treeview.SelectedItemChanged += TreeviewOnSelectedItemChanged;
            }
            // Progress parts are looked up by fixed names and stay null when the template lacks
            // them.
            _ProgressRing = GetTemplateChild("treeprogress_ring") as ProgressRing;
            _ProgressPanel = GetTemplateChild("Progress_Panel") as StackPanel;



            base.OnApplyTemplate();
        }

        /// <summary>
        /// Keeps the Favorites root in step with the Favorites collection. Add, Remove and Reset
        /// are handled; other actions change nothing.
        /// </summary>
        private void FavoritesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                // Only paths that exist as directories get a node; the others stay in the
                // collection without one.
                foreach (var dInfo in
                    args.NewItems.Cast<string>().Select(newItem => new DirectoryInfo(newItem)).Where(dInfo => dInfo.Exists))
                {
                    bool isDropbox =
                        dInfo.FullName.IndexOf("dropbox", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isGoogle =
                        dInfo.FullName.IndexOf("google", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isDownload =
                        dInfo.FullName.IndexOf("download", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isSkyDrive =
                        dInfo.FullName.IndexOf("skydrive", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isOneDrive =
                        dInfo.FullName.IndexOf("onedrive", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isDesktop =
                        dInfo.FullName.IndexOf("desktop", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The icon follows the first matching word in this order: dropbox, google,
                    // download, desktop, then skydrive or onedrive. Matching is on the whole path,
                    // so D:\Google Drive\Desktop gets the Google Drive icon.
                    ImageSource icon;
                    if (isDropbox)
                    {
                        icon = IconResolver.ToImageSource(Properties.Resources.Dropbox);
                    }
                    else
                    if (isGoogle)
                    {
                        icon = IconResolver.ToImageSource(Properties.Resources.GoogleDrive);
                    }
                    else
                        if (isDownload)
                    {
                        icon = IconResolver.ToImageSource(Properties.Resources.FolderDownload);
                    }
                    else if (isDesktop)
                    {
                        icon = IconResolver.ToImageSource(Properties.Resources.Desktop);
                    }
                    else if (isSkyDrive | isOneDrive)
                    {
                        icon = IconResolver.ToImageSource(Properties.Resources.OneDrive);
                    }
                    else

                    {
                        icon = IconResolver.ToImageSource(Properties.Resources.Folder);
                    }
                    // The null child is the placeholder that gives the node an expander until
                    // ExpandTree loads it.
                    DirectoryTreeItem favoriteItem = new DirectoryTreeItem(_favorites, dInfo) { Image = icon, Children = new ObservableCollection<DirectoryTreeItem> { null } };
                    _favorites.Children.Add(favoriteItem);
                    _favoritesDictionary.Add(dInfo.FullName, favoriteItem);

                }
            }
            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                // Matching nodes are gathered first and detached after the loop, since removing
                // from the collection being enumerated would throw.
                List<DirectoryTreeItem> detachedItems = new List<DirectoryTreeItem>();
                List<string> removedPaths = args.OldItems.Cast<string>().ToList();
                foreach (var directoryTreeItem in _favorites.Children)
                {
                    // A favourite holds a DirectoryInfo or a DriveInfo; for a drive, the path of
                    // its root folder is compared.
                    var dInfo = directoryTreeItem.Item as DirectoryInfo;
                    if (dInfo == null)
                    {
                        var drive = directoryTreeItem.Item as DriveInfo;
                        if (drive != null)
                        {
                            dInfo = drive.RootDirectory;
                        }
                    }
                    if (dInfo == null) return;
                    if (removedPaths.Any(x => x == dInfo.FullName))
                    {
                        detachedItems.Add(directoryTreeItem);
                        // also remove from the favouritesdictionary
                        if (_favoritesDictionary.ContainsKey(dInfo.FullName)) _favoritesDictionary.Remove(dInfo.FullName);
                    }
                }
                detachedItems.ForEach(x => x.Parent.Children.Remove(x));
            }

            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                // Reset drops every favourite node and every favourite key, including keys of the
                // folders loaded beneath them.
                _favorites.Children.Clear();
                _favoritesDictionary.Clear();
            }
        }

        /// <summary>
        /// Handles a report from a drive watcher. Tree changes run through Dispatcher.Invoke so the
        /// bound collections are changed on this control's thread, whichever thread raised the
        /// event, and each search starts from both roots. Content changes are ignored and an
        /// unknown type throws.
        /// </summary>
        private void OnDirectoryChange(object sender, DirectoryWatcherEventArgs args)
        {
            switch (args.Type)
            {
                case WatchType.Deletion:
                    Dispatcher.Invoke(() =>
                    {
                        RemoveItem(_rootItems, args.FullPath);
                    });
                    break;
                case WatchType.Creation:
                    Dispatcher.Invoke(() =>
                    {
                        AddItem(_rootItems, args.FullPath);
                    });
                    break;
                case WatchType.Change:
                    break;
                case WatchType.Renaming:
                    Dispatcher.Invoke(() =>
                    {
                        RenameItem(_rootItems, args.OldFullPath, args.FullPath);
                    });
                    break;
                default:
                    throw new ArgumentOutOfRangeException();

            }

        }

        /// <summary>
        /// Reacts to the expansion of any item in the tree; the node comes from the header of the
        /// TreeViewItem that raised the event.
        /// </summary>
        private void NodeExpanded(object sender, RoutedEventArgs routedEventArgs)
        {
            TreeViewItem treeViewItem = routedEventArgs.OriginalSource as TreeViewItem;
            if (treeViewItem == null) return;
            DirectoryTreeItem directoryItem = treeViewItem.Header as DirectoryTreeItem;
            ExpandTree(directoryItem);
        }
        /// <summary>
        /// Loads the visible subfolders of a folder or drive node when it is expanded. Null, root
        /// nodes and nodes whose children hold no null placeholder return at once. A node with no
        /// children at all is loaded again, so an empty folder is rescanned on every expansion.
        /// </summary>
        private void ExpandTree(DirectoryTreeItem expandingItem)
        {
            if (expandingItem == null) return;
            if (expandingItem.IsRoot) return;
            if (expandingItem.Children.Any())
            {
                bool allLoaded = expandingItem.Children.All(x => x != null); //If its null then the base setting
                if (allLoaded) return;
            }
            // Clearing drops the placeholder before the real children are added.
            expandingItem.Children.Clear();
            try
            {
                DirectoryInfo currentInfo = expandingItem.Item as DirectoryInfo;

                if (currentInfo == null)
                {
                    DriveInfo drive = expandingItem.Item as DriveInfo;
                    // A node holding anything else, such as an error text, has nothing to load.
                    if (drive == null) return;
                    currentInfo = drive.RootDirectory;
                }

                // Hidden and system folders are left out. Enumeration is lazy, so an error part
                // way through leaves the children found so far.
                foreach (DirectoryInfo childDirectory in
                    currentInfo
                        .EnumerateDirectories("*", SearchOption.TopDirectoryOnly)
                        .Where(childDirectory => (childDirectory.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0))
                {
                    // Each child gets its own placeholder and is keyed in the dictionary of the
                    // root reached by following Parent links upward.
                    DirectoryTreeItem childItem = new DirectoryTreeItem(expandingItem, childDirectory) { Image = IconResolver.ToImageSource(Properties.Resources.Folder), Children = new ObservableCollection<DirectoryTreeItem> { null } };
                    expandingItem.Children.Add(childItem);

                    // find the root - favorites or computer for the folder path
                    DirectoryTreeItem root = expandingItem;
                    while (!root.IsRoot) root = root.Parent;
                    // A folder that is also a favourite of its own is already keyed by that node,
                    // which keeps the key.
                    if (root == _favorites && !_favoritesDictionary.ContainsKey(childDirectory.FullName)) _favoritesDictionary.Add(childDirectory.FullName, childItem);
                    if (root == _computer) _computerDictionary.Add(childDirectory.FullName, childItem);


                }
            }
            catch (IOException e)
            {
                // An IO error becomes a text child. It is not null, so the node counts as loaded
                // and later expansions do not retry it.
                expandingItem.Children.Add(new DirectoryTreeItem(expandingItem, e.Message.Replace(Environment.NewLine, "")));
            }
            catch (Exception e)
            {
                // Other errors, such as denied access, are only written to the console; if no
                // child was added, the empty list makes the next expansion try again.
                Console.WriteLine(e);
            }

        }

        private void TreeviewOnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> args)
        {
        }

        /// <summary>
        /// Brings the Computer root in line with the current drives through Synchronize. A drive
        /// that is not ready gets no node and so is tried again on the next poll; any failure shows
        /// a message.
        /// </summary>
        private void PollLogicalDrives()
        {
            try
            {
                List<DriveInfo> drives = DriveInfo.GetDrives().ToList();
                Synchronize(_computer.Children, drives,
                    drive =>
                    {
                        if (!drive.IsReady) return;
                        ImageSource icon;
                        // Fixed drives get the computer icon, network drives the connection icon,
                        // and every other drive type the cloud icon.
                        if (drive.DriveType == DriveType.Fixed) icon = IconResolver.ToImageSource(Properties.Resources.Computer);
                        else if (drive.DriveType == DriveType.Network) icon = IconResolver.ToImageSource(Properties.Resources.Folder_Connect);
                        else icon = IconResolver.ToImageSource(Properties.Resources.CloudLocation);
                        DirectoryTreeItem driveItem = new DirectoryTreeItem(_computer, drive) { Children = new ObservableCollection<DirectoryTreeItem> { null }, Image = icon };
                        _computer.Children.Add(driveItem);
                        // search dictionary
                        _computerDictionary.Add(drive.RootDirectory.FullName, driveItem);
                        // Each drive is watched, so folders made, removed or renamed on it reach the tree.
                        DirectoryWatcher watcher = new DirectoryWatcher(drive.RootDirectory.FullName);
                        watcher.DirectoryChanged += OnDirectoryChange;
                        _watchers.Add(watcher);

                    },
                    removedItem =>
                    {
                        // Removing a drive drops its node, every key under its root path and its
                        // watcher.
                        _computer.Children.Remove(removedItem);
                        // remove from dictionary
                        var drive = removedItem.Item as DriveInfo;
                        // The drive's own key and the keys of all folders loaded below it are removed.
                        if (drive != null) foreach (string key in _computerDictionary.Keys.Where(k => k.StartsWith(drive.RootDirectory.FullName, StringComparison.Ordinal)).ToList()) _computerDictionary.Remove(key);
                        if (drive != null) foreach (DirectoryWatcher watcher in _watchers.Where(w => w.Path == drive.RootDirectory.FullName).ToList())
                        {
                            watcher.Dispose();
                            _watchers.Remove(watcher);
                        }
                    });
            }

            catch (Exception)
            {
                MessageBox.Show("Filesystem error: Cant poll drives");
            }

        }

        /// <summary>
        /// Finds the node for oldFullPath and points it at fullPath. Roots are passed through,
        /// folders on a drive other than the old path's are skipped without descending, and drive
        /// nodes, which hold no DirectoryInfo, are only descended into. A match ends the search at
        /// that level, and its keys and those of its loaded descendants move to the new path.
        /// </summary>
        private void RenameItem(IEnumerable<DirectoryTreeItem> source, string oldFullPath, string fullPath)
        {
            foreach (var directoryTreeItem in source.Where(directoryTreeItem => directoryTreeItem != null))
            {
                if (directoryTreeItem.IsRoot)
                {
                    RenameItem(directoryTreeItem.Children, oldFullPath, fullPath);
                }
                else
                {
                    var currentInfo = directoryTreeItem.Item as DirectoryInfo;
                    if (currentInfo != null)
                    {
                        if (currentInfo.Root.FullName != new DirectoryInfo(oldFullPath).Root.FullName) continue;
                    }
                    if (directoryTreeItem.Item != null && currentInfo != null && currentInfo.FullName == oldFullPath &&
                        directoryTreeItem.Parent != null)
                    {

                        directoryTreeItem.Item = new DirectoryInfo(fullPath);
                        if (_favoritesDictionary.ContainsKey(oldFullPath))
                        {
                            _favoritesDictionary.Remove(oldFullPath);
                            _favoritesDictionary.Add(fullPath, directoryTreeItem);
                        }
                        if (_computerDictionary.ContainsKey(oldFullPath))
                        {
                            _computerDictionary.Remove(oldFullPath);
                            _computerDictionary.Add(fullPath, directoryTreeItem);
                        }
                        // The new path goes first and the old one second, the order TraverseRename
                        // takes them in.
                        TraverseRename(directoryTreeItem.Children, fullPath, oldFullPath);
                        return;
                    }

                    if (directoryTreeItem.Children != null && directoryTreeItem.Children.Any())
                        RenameItem(directoryTreeItem.Children, oldFullPath, fullPath);
                }
            }
        }

        /// <summary>
        /// Rewrites each loaded descendant by replacing oldPrefix with prefix in its path and moves
        /// its keys. Example: after C:\A is renamed to C:\B, the node C:\A\X becomes C:\B\X under
        /// the new key. Placeholders are skipped, and nodes without a DirectoryInfo are neither
        /// changed nor descended into.
        /// </summary>
        private void TraverseRename(IEnumerable<DirectoryTreeItem> source, string prefix, string oldPrefix)
        {
            foreach (var directoryTreeItem in source.Where(d => d != null))
            {
                var dInfo = directoryTreeItem.Item as DirectoryInfo;
                if (dInfo == null) continue;
                var newInfo = new DirectoryInfo(dInfo.FullName.Replace(oldPrefix, prefix));
                directoryTreeItem.Item = newInfo;
                if (_favoritesDictionary.ContainsKey(dInfo.FullName))
                {
                    _favoritesDictionary.Remove(dInfo.FullName);
                    _favoritesDictionary.Add(newInfo.FullName, directoryTreeItem);
                }
                if (_computerDictionary.ContainsKey(dInfo.FullName))
                {
                    _computerDictionary.Remove(dInfo.FullName);
                    _computerDictionary.Add(newInfo.FullName, directoryTreeItem);
                }
                TraverseRename(directoryTreeItem.Children, prefix, oldPrefix);
            }
        }


        /// <summary>
        /// Removes the node for fullPath, found by the same walk as RenameItem except that drive
        /// nodes are compared by their root folder, and drops every dictionary key at or below that
        /// path.
        /// </summary>
        public void RemoveItem(IEnumerable<DirectoryTreeItem> source, string fullPath)
        {
            foreach (var directoryTreeItem in source.Where(directoryTreeItem => directoryTreeItem != null))
            {
                if (directoryTreeItem.IsRoot)
                {
                    RemoveItem(directoryTreeItem.Children, fullPath);
                }
                else
                {
                    var currentInfo = directoryTreeItem.Item as DirectoryInfo;
                    if (currentInfo == null)
                    {
                        var drive = directoryTreeItem.Item as DriveInfo;
                        if (drive != null)
                        {
                            currentInfo = drive.RootDirectory;
                        }
                    }
                    if (currentInfo != null)
                    {
                        // For example, deleting D:\Work skips the C:\ drive node and everything
                        // under it.
                        if (currentInfo.Root.FullName != new DirectoryInfo(fullPath).Root.FullName) continue;
                    }
                    if (directoryTreeItem.Item != null && currentInfo != null && currentInfo.FullName == fullPath && directoryTreeItem.Parent != null)
                    {
                        // The keys of the folders loaded below the removed one go with its own.
                        foreach (string key in _computerDictionary.Keys.Where(k => k == fullPath || k.StartsWith(fullPath + Path.DirectorySeparatorChar, StringComparison.Ordinal)).ToList()) _computerDictionary.Remove(key);
                        foreach (string key in _favoritesDictionary.Keys.Where(k => k == fullPath || k.StartsWith(fullPath + Path.DirectorySeparatorChar, StringComparison.Ordinal)).ToList()) _favoritesDictionary.Remove(key);
                        // Returning right after the removal matters, since source is the
                        // collection just changed and the foreach over it could not go on.
                        directoryTreeItem.Parent.Children.Remove(directoryTreeItem);
                        // A parent left with no children gets its placeholder back, so its next
                        // expansion rescans the folder from disk.
                        if (!directoryTreeItem.Parent.Children.Any())
                            directoryTreeItem.Parent.Children.Add(null);
                        return;
                    }

                    if (directoryTreeItem.Children != null && directoryTreeItem.Children.Any())
                        RemoveItem(directoryTreeItem.Children, fullPath);
                }
            }
        }
        /// <summary>
        /// Adds a node for a newly created folder under its parent's node when that parent is
        /// loaded, searching by the same rules as RemoveItem. A drive root has no parent, so it is
        /// never added here.
        /// </summary>
        public void AddItem(IEnumerable<DirectoryTreeItem> source, string fullPath)
        {
            foreach (var directoryTreeItem in source.Where(d => d != null))
            {
                if (directoryTreeItem.IsRoot)
                {
                    AddItem(directoryTreeItem.Children, fullPath);
                }
                else
                {
                    var currentInfo = directoryTreeItem.Item as DirectoryInfo;

                    if (currentInfo == null)
                    {
                        var drive = directoryTreeItem.Item as DriveInfo;
                        if (drive != null)
                        {
                            currentInfo = drive.RootDirectory;
                        }
                    }
                    var newFolder = new DirectoryInfo(fullPath);
                    if (newFolder.Parent != null)
                    {
                        if (currentInfo != null) if (currentInfo.Root.FullName != newFolder.Root.FullName) continue;
                        string parentname = newFolder.Parent.FullName;

                        if (directoryTreeItem.Item != null && currentInfo != null && currentInfo.FullName == parentname && directoryTreeItem.Parent != null)
                        {
                            if (directoryTreeItem.Children == null) directoryTreeItem.Children = new ObservableCollection<DirectoryTreeItem>();
                            // A collapsed folder with the placeholder keeps it, and lists the new folder
                            // with the others when it is expanded.
                            if (directoryTreeItem.Children.Contains(null) && !directoryTreeItem.IsExpanded) return;

                            // The new node is built and keyed as in ExpandTree, but hidden and
                            // system folders are not filtered out here.
                            DirectoryTreeItem newItem = new DirectoryTreeItem(directoryTreeItem, newFolder) { Image = IconResolver.ToImageSource(Properties.Resources.Folder), Children = new ObservableCollection<DirectoryTreeItem> { null } };
                            directoryTreeItem.Children.Add(newItem);

                            // find the root - favorites or computer for the folder path
                            DirectoryTreeItem root = directoryTreeItem;
                            while (!root.IsRoot) root = root.Parent;
                            if (root == _favorites && !_favoritesDictionary.ContainsKey(newFolder.FullName)) _favoritesDictionary.Add(newFolder.FullName, newItem);
                            if (root == _computer) _computerDictionary.Add(newFolder.FullName, newItem);

                            // An expanded parent can still hold a placeholder, such as one put
                            // back when its last subfolder was removed; it goes once a real child
                            // is there.
                            directoryTreeItem.Children.Remove(null);
                            return;
                        }

                        if (directoryTreeItem.Children != null && directoryTreeItem.Children.Any())
                            AddItem(directoryTreeItem.Children, fullPath);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the drive nodes with the current drives, calls removeAction for each node whose
        /// drive is gone, then calls addAction for each drive without a node. Both queries are
        /// deferred but iterate the copy taken first, so the actions can change the live children.
        /// Example: nodes C:\ and E:\ with drives C:\ and D:\ remove E:\ and add D:\.
        /// </summary>
        public void Synchronize(IEnumerable<DirectoryTreeItem> old, IEnumerable<DriveInfo> updated, Action<DriveInfo> addAction, Action<DirectoryTreeItem> removeAction)
        {
            // get outliers on both sides

            List<DirectoryTreeItem> directoryTreeItems = old.ToList();
            // A DriveInfo's ToString gives its name, such as C:\, the same text as its root
            // folder's Name and FullName, so both tests compare like with like.
            var toRemove = from x in directoryTreeItems where !updated.Select(y => y.RootDirectory.Name).Contains(x.Item.ToString()) select x;
            foreach (var removedItem in toRemove) removeAction.Invoke(removedItem);

            var toAdd = from x in updated where directoryTreeItems.All(y => y.Item.ToString() != x.RootDirectory.FullName) select x;

            foreach (var addedDrive in toAdd) addAction.Invoke(addedDrive);

        }
    }
    /// <summary>
    /// Event data that carries the folder a FolderSelected event refers to.
    /// </summary>
    public class FolderSelectedArgs : EventArgs
    {
        public DirectoryInfo DirectoryInfo { get; set; }

        public FolderSelectedArgs(DirectoryInfo info)
        {
            DirectoryInfo = info;
        }
    }
}
