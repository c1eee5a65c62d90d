using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Turns a FALSE value into TRUE and a TRUE value into FALSE
    /// </summary>
    public class NegativeToPositiveBoolConverter : IValueConverter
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
