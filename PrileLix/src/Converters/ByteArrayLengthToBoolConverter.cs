/*
 * One-way binding converter: null and any value that is not a byte array give false, while a
 * 3-byte array gives true. ConvertBack throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the byte array holds any data
    /// </summary>
    public class ByteArrayLengthToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            byte[] ByteArray = value as byte[];

            return ByteArray != null && ByteArray.Length > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
