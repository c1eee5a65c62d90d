using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Colour of the comments icon of a form field: orange when the field has comments, gray otherwise
    /// </summary>
    public class CommentsToColourConverter : IValueConverter
    {
        /// <summary>
        /// Null, whitespace-only text and values that are not strings all count as having no
        /// comments.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (String.IsNullOrWhiteSpace(value as string))
            {
                return Color.Gray;
            }

            return Color.FromHex("#FF7800");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
