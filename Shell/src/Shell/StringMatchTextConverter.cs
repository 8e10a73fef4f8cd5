/*
 * Converter that returns one of two strings from StringDecoder, depending on whether the bound
 * string equals MainWindow2.ownerName.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace Shell
{
    [ValueConversion(typeof (string), typeof (string))]
    public sealed class StringMatchTextConverter : IValueConverter
    {
        public StringMatchTextConverter() {}

        public object Convert(object value,
                              Type   targetType,
                              object parameter,
                              System.Globalization.CultureInfo
                                  culture)
        {
            // String == compares ordinally and with case, so a value that differs only in case
            // gets the second text. A non-string value throws at the cast.
            if ((string)value == MainWindow2.ownerName)
                return StringDecoder.GetString(-694627417);
            return (StringDecoder.GetString(-694627503));
        }

        public object ConvertBack(object value,
                                  Type   targetType,
                                  object parameter,
                                  System.Globalization.CultureInfo
                                      culture)
        {
            // One-way only: a two-way binding throws when it writes back.
            throw new NotSupportedException();
        }
    }
}
