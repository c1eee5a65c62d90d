/*
 * Passes an SKPaintSurfaceEventArgs value through unchanged and rejects anything else with an
 * ArgumentException; conversion back throws.
 */
using System;
using System.Globalization;

using Xamarin.Forms;
using SkiaSharp.Views.Forms;

namespace PrileLix.Converters
{
    public class SkiaEventArgsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var eav = value as SKPaintSurfaceEventArgs;
            // The type test fails for null as well, so a null value also throws rather than
            // returning null.
            if (!(value is SKPaintSurfaceEventArgs))
            {
                throw new ArgumentException("Expected value to be of type SKPaintSurfaceEventArgs", nameof(value));
            }

            return eav;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
