/*
 * WPF value converter that shows an element when the bound bool is false and collapses it when the
 * bool is true.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Shell
{
    public sealed class InverseBoolToVisibilityConverter : IValueConverter
    {
        public InverseBoolToVisibilityConverter() {}

        public object Convert(object value,
                              Type   targetType,
                              object parameter,
                              System.Globalization.CultureInfo
                                  culture)
        {
            // Any target type other than Visibility throws, so this fits only Visibility
            // properties; a non-bool value fails the cast below, and a null value throws when it
            // is unboxed.
            if (targetType != typeof(System.Windows.Visibility))
                throw new InvalidOperationException(StringDecoder.GetString(-694656171));

            return !(bool)value ? Visibility.Visible : Visibility.Collapsed;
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
