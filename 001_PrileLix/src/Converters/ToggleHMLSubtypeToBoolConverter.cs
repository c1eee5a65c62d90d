using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field subtype is TOGGLE_3_HIGH_MEDIUM_LOW (High/Med/Low toggle)
    /// </summary>
    public class ToggleHMLSubtypeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (CFormField.eFieldSubType?)value == CFormField.eFieldSubType.TOGGLE_3_HIGH_MEDIUM_LOW;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
