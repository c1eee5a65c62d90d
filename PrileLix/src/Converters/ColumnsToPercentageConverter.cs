using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Converts the number of columns a question spans (out of 12) into a percentage
    /// </summary>
    public class ColumnsToPercentageConverter : IValueConverter
    {
        /// <summary>
        /// Percentage of a 12-column row, e.g. 6 columns give 50 and 4 give about 33.33.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value) * 100d / 12d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
