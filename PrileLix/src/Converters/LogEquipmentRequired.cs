/*
 * One-way converter reporting whether a form field subtype is one of the two equipment drop-down
 * subtypes; ConvertBack throws.
 */
using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field logs a piece of equipment (equipment drop-downs)
    /// </summary>
    public class LogEquipmentRequired : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value casts to a null subtype, which matches neither equipment subtype, so it
            // gives false.
            CFormField.eFieldSubType? SubType = (CFormField.eFieldSubType?)value;

            return SubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT || SubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
