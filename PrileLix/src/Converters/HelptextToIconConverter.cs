using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Icon of the comments button of a form field: an info icon when the field has help text, a comment icon otherwise
    /// </summary>
    public class HelptextToIconConverter : IValueConverter
    {
        /// <summary>
        /// Null, whitespace-only text and values that are not strings all count as having no help
        /// text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (String.IsNullOrWhiteSpace(value as string))
            {
                return "\uF075";
            }

            return "\uF05A";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
