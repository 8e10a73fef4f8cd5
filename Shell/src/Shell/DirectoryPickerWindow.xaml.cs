/*
 * Lets the user pick directories or drives in a tree and hands back their full paths. When the
 * constructor gets a non-empty path list, it asks the tree to pre-select those folders through the
 * dispatcher once the window is initialized. On confirm, GatherSelectedPaths walks every root item
 * of the tree through CollectSelected, keeps the items marked selected and turns each into a path
 * string. The caller reads SelectedPaths after the dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using MahApps.Metro.Controls;
using Allanex.Client.Models;

namespace Shell
{
    public sealed partial class DirectoryPickerWindow : MetroWindow
    {
        /// <summary>
        /// Scratch list that CollectSelected appends to; each GatherSelectedPaths call empties it
        /// first.
        /// </summary>
        private List<DirectoryTreeItem> selectedItems = new List<DirectoryTreeItem>();

        public List<string> SelectedPaths = new List<string>();

        public DirectoryPickerWindow(List<string> paths)
        {
            InitializeComponent();

            // An empty list skips pre-selection; a null list would throw at this Count check.
            if (paths.Count > 0)

                Dispatcher.InvokeAsync(async () =>
                                       {
                                           await
                                               DirectoryTree.PrepareSelectedFolder(paths);
                                       });
        }

        /// <summary>
        /// Depth-first walk: a selected item is added before its descendants, and a selected parent
        /// and its selected children are all collected.
        /// </summary>
        public void CollectSelected(DirectoryTreeItem item)
        {
            if (item == null)
                return;

            if (item.mIsSelected)
                selectedItems.Add(item);

            foreach (var child in item.Children)
                CollectSelected(child);
        }

        private void GatherSelectedPaths()
        {
            // Both lists are cleared so a second confirm does not repeat paths from an earlier
            // one.
            selectedItems.Clear();
            SelectedPaths.Clear();
            foreach
                (DirectoryTreeItem
                     rootItem in DirectoryTree._treeview.Items)
                CollectSelected(rootItem);

            foreach (var treeItem in selectedItems)
            {
                try
                {
                    // A directory item gives its full name; a failed cast falls through to the
                    // drive case, and an item that is neither is skipped with no error.
                    var di = (DirectoryInfo)treeItem.Item;
                    SelectedPaths.Add(di.FullName);
                }
                catch
                {
                    try
                    {
                        var di = (DriveInfo)treeItem.Item;
                        SelectedPaths.Add(di.RootDirectory.FullName);
                    }
                    catch { }
                }
            }
        }

        #region Button events

        private void CancelClicked(object sender,
            RoutedEventArgs e) { DialogResult = false; Close(); }

        private void ConfirmClicked(object sender,
            RoutedEventArgs e)
        {
            GatherSelectedPaths();

            DialogResult = true;
            Close();
        }

        #endregion Button events
    }
}
