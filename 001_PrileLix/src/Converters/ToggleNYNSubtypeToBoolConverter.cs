using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field subtype is TOGGLE_3_NA_YES_NO (N/A/Yes/No toggle)
    /// </summary>
    public class ToggleNYNSubtypeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (CFormField.eFieldSubType?)value == CFormField.eFieldSubType.TOGGLE_3_NA_YES_NO;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
