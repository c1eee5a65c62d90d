/*
 * Extracts the selected item from SelectedItemChangedEventArgs; conversion back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    class SelectedItemEventArgsToSelectedItemConverter : IValueConverter
    {
        public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // Any other value type, or null, makes the as cast yield null and the property access
            // throw.
            return (Value as SelectedItemChangedEventArgs).SelectedItem;
        }

        public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            throw new NotImplementedException();
        }
    }
}
