using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field subtype is TOGGLE_4_NA_SAFE_WARN_NS (N/A/Safe/Warn/N/S toggle)
    /// </summary>
    public class Toggle4NSWNSubTypeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (CFormField.eFieldSubType?)value == CFormField.eFieldSubType.TOGGLE_4_NA_SAFE_WARN_NS;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
