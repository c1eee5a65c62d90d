/*
 * Binding converter that negates a bool in both directions, so two-way bindings round-trip; a null
 * or non-bool value throws on the cast.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns the opposite of a boolean value
    /// </summary>
    public class BoolInvertedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
