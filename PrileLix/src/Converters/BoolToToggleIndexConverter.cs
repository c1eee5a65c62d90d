using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Convert a boolean value int a value usable by the index of a toggle 
    /// When value is set to TRUE a 0 will be returned
    /// When value is set to FALSE a 1 will be returned
    /// When value is set to NULL a -1 will be returned (disable toggle)
    /// </summary>
    public class BoolToToggleIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Disable the toggle if the value is null
            if (value == null)
            {
                return -1;
            }
            
            // A non-bool value throws InvalidCastException on unboxing.
            return (bool)value ? 0 : 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Disable
            if ((int)value == -1)
            {
                return null;
            }

            // Any index other than 0 or -1 reads as false, so 1 maps back to false. A non-int
            // value throws.
            return (int) value == 0;
        }
    }
}
