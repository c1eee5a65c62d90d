/*
 * Two-way converter between an enum value and its name: null becomes an empty string, and
 * ConvertBack parses the string into targetType, throwing for an unknown name.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns the name of an enum value
    /// </summary>
    public class EnumToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Enum.Parse(targetType, (string)value);
        }
    }
}
