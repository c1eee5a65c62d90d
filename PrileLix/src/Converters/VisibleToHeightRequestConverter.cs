using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns the height request of a view: automatic (-1) when visible, 0 when hidden
    /// </summary>
    public class VisibleToHeightRequestConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a bool. -1 is the unset height request, so a visible view measures
            // itself, while 0 collapses a hidden one.
            return (bool)value ? -1d : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
