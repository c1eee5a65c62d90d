/*
 * Yields true only for the value 99, inverted when the parameter is a boxed true; ConvertBack
 * throws, so binding back is unsupported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    class OffDutyReasonRequired : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null compares unequal to 99, so it gives false before inversion.
            bool reasonRequired = (int?)(value) == 99;
            bool reverse = false;

            if (parameter != null)
            {
                reverse = (bool) parameter;
            }

            if (reverse)
            {
                return !reasonRequired;
            }

            return reasonRequired;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
