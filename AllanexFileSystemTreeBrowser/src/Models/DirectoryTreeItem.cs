using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace Allanex.Client.Models
{
    /// <summary>
    /// One node of the directory tree. Item is a DirectoryInfo or a DriveInfo, or the label text
    /// of a root ("Favorites", "Computer") or of an error line. A node without a parent is a root.
    /// </summary>
    public class DirectoryTreeItem : INotifyPropertyChanged
    {
        private object _item;
        private ImageSource _image;
        private ObservableCollection<DirectoryTreeItem> _children = new ObservableCollection<DirectoryTreeItem>();
        private bool _isExpanded;
        private bool _isSelected;

        public DirectoryTreeItem(DirectoryTreeItem parent, object item)
        {
            Parent = parent;
            _item = item;
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public DirectoryTreeItem Parent { get; private set; }

        public bool IsRoot { get { return Parent == null; } }

        public object Item
        {
            get { return _item; }
            set { _item = value; OnPropertyChanged("Item"); OnPropertyChanged("Name"); }
        }

        /// <summary>
        /// The text shown for the node: the folder's or drive's name, else the label.
        /// </summary>
        public string Name
        {
            get
            {
                var directory = _item as DirectoryInfo;
                if (directory != null) return directory.Name;
                var drive = _item as DriveInfo;
                if (drive != null) return drive.Name;
                return _item == null ? string.Empty : _item.ToString();
            }
        }

        public ImageSource Image
        {
            get { return _image; }
            set { _image = value; OnPropertyChanged("Image"); }
        }

        /// <summary>
        /// A single null child stands for folders not yet loaded.
        /// </summary>
        public ObservableCollection<DirectoryTreeItem> Children
        {
            get { return _children; }
            set { _children = value; OnPropertyChanged("Children"); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }

        /// <summary>
        /// Ticked by the user to choose the folder.
        /// </summary>
        public bool mIsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("mIsSelected"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
