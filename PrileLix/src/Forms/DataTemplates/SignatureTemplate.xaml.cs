/*
 * Turns taps in a signature field's template into MessagingCenter messages carrying the bound form
 * field, leaving the handling to subscribers.
 */
using System.Windows.Input;

using Xamarin.Essentials;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignatureTemplate : Grid
    {
        public SignatureTemplate()
        {
            InitializeComponent();
        }

        #region Commands

        /// <summary>
        /// Sends with this template as sender, so subscribers must register for SignatureTemplate
        /// senders, unlike the other commands, which send from the string "GLOBAL".
        /// </summary>
        public ICommand SignatureCommand { get { return new Command<CFormField>((ParentFormField) => { MessagingCenter.Send<SignatureTemplate, CFormField>(this, "SignatureCommand", ParentFormField); }); } }
        public ICommand CommentsCommand { get { return new Command<CFormField>((ParentFormField) => { MessagingCenter.Send<string, CFormField>("GLOBAL", "CommentsCommand", ParentFormField); }); } }
        public ICommand Attachment_1_Open { get { return new Command<CFormField>((ParentFormField) =>
        {
                // Set before sending, so the OpenAttachmentCommand receiver opens the first
                // attachment.
                ParentFormField.FieldValue.SelectedAttachmentIndex = 0;
                MessagingCenter.Send<string, CFormField>("GLOBAL", "OpenAttachmentCommand", ParentFormField); }); } }

        #endregion
    }
}
