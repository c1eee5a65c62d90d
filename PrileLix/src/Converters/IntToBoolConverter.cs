/*
 * Maps an integer to a bool, inverted when the parameter is a boxed true, and maps a bool back to
 * 1 or 0.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any nonzero value gives true, so 5 reads as true but converts back as 1.
            var result = System.Convert.ToBoolean(value);
            var isReversed = false;

            if (parameter != null)
            {
                isReversed = (bool)parameter;
            }

            if (isReversed)
            {
                return !result;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? 1 : 0;
        }
    }
}
