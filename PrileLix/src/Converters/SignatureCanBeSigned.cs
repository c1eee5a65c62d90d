using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the signature field is signed in the app (the SIGNATURE_ON_SUBMIT subtypes)
    /// </summary>
    public class SignatureCanBeSigned : IValueConverter
    {
        /// <summary>
        /// Matches on the subtype's name, so every subtype whose name contains SIGNATURE_ON_SUBMIT
        /// counts, and renaming those members changes the result.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString().Contains("SIGNATURE_ON_SUBMIT");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
