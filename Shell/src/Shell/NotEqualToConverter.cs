/*
 * Converts a bound string to false when it equals MainWindow2.ownerName and to true otherwise.
 * Converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Shell
{
    public sealed class NotEqualToConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            string name = (string)value;

            // String == compares by value, so a null value matches only a null ownerName.
            if (name == MainWindow2.ownerName)
                return false;
            else
                return true;
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
