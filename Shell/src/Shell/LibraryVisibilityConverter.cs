/*
 * Decides from a string key whether a library section is visible. Each known key is compared with
 * a string from StringDecoder: some keys are always visible, and others are visible only when the
 * matching library collection has enough items. Any other key collapses the element.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Shell
{
    [ValueConversion(typeof (string), typeof (System.Windows.Visibility))]
    public sealed class LibraryVisibilityConverter : IValueConverter
    {
        public LibraryVisibilityConverter() {}

        public object Convert(object value,
                              Type   targetType,
                              object parameter,
                              System.Globalization.CultureInfo
                                  culture)
        {
            // A non-string value throws at this cast.
            var key = (string)value;
            if (key == StringDecoder.GetString(-694656154))
                return System.Windows.Visibility.Visible;
            // Visible only when the AvailableLibsExtern list has at least one entry.
            if
                (key
                 == StringDecoder.GetString(-694656239) &&
                 Allanex.Client.LibTools.AvailableLibsExtern.Count > 0)
                return System.Windows.Visibility.Visible;
            // Available and unavailable team libraries are counted together, so 0 available plus 2
            // unavailable still gives Visible.
            if (key == StringDecoder.GetString(-694656254) && Allanex.Client.LibTools.AvailableLibsTeam.Count + Allanex.Client.LibTools.AvailableLibsTeamNotAvailable.Count > 0)
                return System.Windows.Visibility.Visible;
            // Needs more than one entry in the main window's Libraries, and MainWindow2.Instance
            // must already exist. The Where filter keeps every item, so this is the plain count:
            // one library gives Collapsed, two give Visible.
            if (key
                == StringDecoder.GetString(-694656136)
                &&
                MainWindow2.Instance.ViewModel.Libraries.Where(library => true)
                            .ToList()
                            .Count > 1)
                return System.Windows.Visibility.Visible;
            if (key == StringDecoder.GetString(-694656247))
                return System.Windows.Visibility.Visible;
            return System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value,
                                  Type   targetType,
                                  object parameter,
                                  System.Globalization.CultureInfo
                                      culture)
        {
            throw new NotSupportedException();
        }
    }
}
