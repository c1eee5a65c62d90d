using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Convert a integer value into a value usable by the index of a toggle 
    /// When value is set to 1 a 0 will be returned
    /// When value is set to 2 a 1 will be returned
    /// When value is set to NULL a -1 will be returned (disable toggle)
    /// </summary>
    public class IntToToggleIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return -1;
            }
            
            // Shifts a 1-based value to a 0-based index, e.g. 2 gives 1. A value of 0 also gives
            // -1, which ConvertBack reads as disabled.
            return (int) (value) - 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // -1 is the disabled toggle state, so it maps back to null.
            if ((int)(value) == -1)
            {
                return null;
            }

            // The inverse of Convert: index 1 gives 2.
            return (int) (value) + 1;
        }
    }
}
