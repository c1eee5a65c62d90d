using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field subtype is TOGGLE_2_RIGHT_LEFT (Right/Left toggle)
    /// </summary>
    public class ToggleRightLeftSubtypeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (CFormField.eFieldSubType?)value == CFormField.eFieldSubType.TOGGLE_2_RIGHT_LEFT;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
