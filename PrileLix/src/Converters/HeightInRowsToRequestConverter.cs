using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Converts the height of a question in rows of text into a height request
    /// </summary>
    public class HeightInRowsToRequestConverter : IValueConverter
    {
        /// <summary>
        /// Each row of text is 20 units high, e.g. 3 rows give a height request of 60.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value) * 20d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
