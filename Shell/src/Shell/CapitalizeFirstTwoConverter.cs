/*
 * Returns the first two characters of a bound string with the first one upper-cased, or an empty
 * string for null or empty input. Converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Shell
{
    [ValueConversion(typeof(string), typeof(string))]
    public sealed class CapitalizeFirstTwoConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            string name = (string)value;
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // Math.Min caps the length, so "bob" becomes "bo" and then "Bo", while the
            // one-character "x" becomes "X".
            char[] charArray = name.Substring(0, Math.Min(2, name.Length)).ToCharArray();
            charArray[0] = Char.ToUpper(charArray[0]);
            return new string(charArray);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
