using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using Allanex.Indexing.Index.Parsers;

namespace Shell
{
    /// <summary>
    /// Shows the text the indexer's parser extracts from a file the user picks.
    /// </summary>
    public sealed partial class FileParseTestWindow : MetroWindow
    {
        public FileParseTestWindow()
        {
            InitializeComponent();
        }

        private async void OnOpenFileClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog(this) != true)
                return;

            string path = dialog.FileName;
            FileNameText.Text = path;
            ParsedTextBox.Text = string.Empty;
            string text = await Task.Run(() => FileParser.Parse(new System.IO.FileInfo(path), 0, true));
            ParsedTextBox.Text = text ?? "No text could be extracted from this file.";
        }
    }
}
