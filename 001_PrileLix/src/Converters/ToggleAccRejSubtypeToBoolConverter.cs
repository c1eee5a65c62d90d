using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field subtype is TOGGLE_2_ACCEPTED_REJECTED (Accept/Reject toggle)
    /// </summary>
    public class ToggleAccRejSubtypeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (CFormField.eFieldSubType?)value == CFormField.eFieldSubType.TOGGLE_2_ACCEPTED_REJECTED;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
