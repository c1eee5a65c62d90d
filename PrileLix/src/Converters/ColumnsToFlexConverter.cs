using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Converts the number of columns a question spans (out of 12) into a relative flex basis
    /// </summary>
    public class ColumnsToFlexConverter : IValueConverter
    {
        /// <summary>
        /// Relative basis out of a 12-column row, e.g. 6 columns give 0.5 and 4 give about 0.333.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new FlexBasis(System.Convert.ToSingle(value) / 12f, true);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
