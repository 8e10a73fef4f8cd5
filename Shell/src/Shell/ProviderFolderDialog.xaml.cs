using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Allanex.Indexing.Index;

namespace Shell
{
    /// <summary>
    /// Picks folders of a cloud provider. The tree lists the provider's folders level by level as
    /// they are expanded; the ticked folder paths come back in SelectedFolders.
    /// </summary>
    public sealed partial class ProviderFolderDialog : MetroWindow
    {
        private readonly Provider provider;

        public List<string> SelectedFolders;

        public ProviderFolderDialog(Provider provider, string providerName, string user, List<string> folders)
        {
            InitializeComponent();
            this.provider = provider;
            // Folders preselected on levels never expanded stay selected.
            SelectedFolders = new List<string>(folders);
            Title = providerName + " - " + user;
            Loaded += async (sender, e) => await AddFoldersAsync(FolderTree.Items, string.Empty);
        }

        private async Task AddFoldersAsync(ItemCollection items, string path)
        {
            items.Clear();
            List<Provider.Folder> subfolders = null;
            try
            {
                subfolders = await provider.AsyncGetDirectories(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title);
            }
            if (subfolders == null)
                return;

            foreach (Provider.Folder folder in subfolders)
            {
                CheckBox box = new CheckBox { Content = folder.name, Tag = folder.path, IsChecked = SelectedFolders.Contains(folder.path) };
                box.Checked += OnFolderChecked;
                box.Unchecked += OnFolderUnchecked;
                TreeViewItem item = new TreeViewItem { Header = box, Tag = folder.path };
                // The empty entry makes the folder expandable until its subfolders are read.
                item.Items.Add(null);
                item.Expanded += OnFolderExpanded;
                items.Add(item);
            }
        }

        private async void OnFolderExpanded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            TreeViewItem item = (TreeViewItem)sender;
            if (item.Items.Count == 1 && item.Items[0] == null)
                await AddFoldersAsync(item.Items, (string)item.Tag);
        }

        private void OnFolderChecked(object sender, RoutedEventArgs e)
        {
            string path = (string)((CheckBox)sender).Tag;
            if (!SelectedFolders.Contains(path))
                SelectedFolders.Add(path);
        }

        private void OnFolderUnchecked(object sender, RoutedEventArgs e)
        {
            SelectedFolders.Remove((string)((CheckBox)sender).Tag);
        }

        private void CancelClicked(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void ConfirmClicked(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    }
}
