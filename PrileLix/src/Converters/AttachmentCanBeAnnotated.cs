using System;
using System.Globalization;
using PrileLix.Utility;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the attachment is an image, which can be drawn on
    /// </summary>
    public class AttachmentCanBeAnnotated : IValueConverter
    {
        /// <summary>
        /// Null, or a value that is not a CFileAttachment, gives false instead of throwing;
        /// otherwise the image check decides.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            CFileAttachment Attachment = value as CFileAttachment;

            return Attachment != null && Attachment.IsFileAttachmentImage();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
