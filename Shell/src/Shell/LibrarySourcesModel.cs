using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Shell
{
    /// <summary>
    /// The sources of the library setup window, one switch each.
    /// </summary>
    public sealed class LibrarySourcesModel
    {
        public ObservableCollection<LibrarySource> DataProvider { get; } = new ObservableCollection<LibrarySource>();

        /// <summary>
        /// Name is the caption, Label the source name the library is built from, Connected the
        /// position of the switch.
        /// </summary>
        public sealed class LibrarySource : INotifyPropertyChanged
        {
            private bool connected;

            public LibrarySource(string name, string label, bool connected)
            {
                Name = name;
                Label = label;
                this.connected = connected;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Name { get; }

            public string Label { get; }

            public bool Connected
            {
                get { return connected; }
                set
                {
                    if (connected != value)
                    {
                        connected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connected"));
                    }
                }
            }
        }
    }
}
