/*
 * Holds a map's name, image path, file name and loaded image as bindable properties. Each setter
 * stores a new value and raises PropertyChanged with that property's own name, so anything bound
 * to the item sees every change.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows;

    public sealed class MapItem : INotifyPropertyChanged
    {

        #region Member Variables
        string _name;
        string _imagePath;
        string _filename;
        ImageSource _mapSource;
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public ImageSource MapImageSource
        {
            get { return _mapSource; }
            set
            {
                // This compares references, so only assigning the same image instance is skipped;
                // a separate but identical image still raises the event.
                if (value == _mapSource)
                {
                    return;
                }

                _mapSource = value;
                OnPropertyChanged(this, "MapImageSource");
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                // Strings compare by value, so setting the same text again, null included, raises
                // no event.
                if (value == _name)
                {
                    return;
                }

                _name = value;
                OnPropertyChanged(this, "Name");
            }
        }

        public string ImagePath
        {
            get { return _imagePath; }
            set
            {
                if (value == _imagePath)
                {
                    return;
                }

                _imagePath = value;
                OnPropertyChanged(this, "ImagePath");
            }
        }

        public string Filename
        {
            get { return _filename; }
            set
            {
                if (value == _filename)
                {
                    return;
                }

                _filename = value;
                OnPropertyChanged(this, "Filename");
            }
        }
        /// <summary>
        /// Public so callers can raise a change with any sender and name; nothing is raised when no
        /// handler is attached.
        /// </summary>
        public void OnPropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
