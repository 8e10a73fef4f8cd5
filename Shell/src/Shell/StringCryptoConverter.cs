/*
 * Two-way converter: it shows a bound string in decrypted form and encrypts what the user edits
 * before writing it back to the source. Both directions are handed to the Allanex.Client.Utils
 * methods.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Shell
{
    [ValueConversion(typeof (string), typeof (string))]
    public sealed class StringCryptoConverter : IValueConverter
    {
        public StringCryptoConverter() {}

        public object Convert(object value,
                              Type    targetType,
                              object  parameter,
                              CultureInfo
                                  culture)
        {
            // Both directions cast the value to string, so a non-string value throws an
            // InvalidCastException.
            return
                Allanex.Client.Utils.DecryptStringElsaNex((string)value);
        }

        public object ConvertBack(object value,
                                  Type    targetType,
                                  object  parameter,
                                  CultureInfo
                                      culture)
        {
            return
                Allanex.Client.Utils.EncryptStringElsaNex((string)value);
        }
    }
}
