/*
 * Turns taps in an attachment row into MessagingCenter messages that carry the row's CFormField,
 * so other code can run the attach, photo, media, annotate, comment, open and delete actions. Each
 * command writes FieldValue.SelectedAttachmentIndex first (null, or 0 to 4 for slots 1 to 5) and
 * then sends, so a handler reads the slot from the field it receives. Open and comment messages
 * use the string "GLOBAL" as sender, and all others use this template, which decides which
 * subscribers receive each message.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttachmentTemplate : Grid
    {
        /// <summary>
        /// InitializeComponent loads the compiled XAML for this Grid, and that XAML can then bind
        /// to the command properties below.
        /// </summary>
        public AttachmentTemplate()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Each read of these expression-bodied properties builds a new Command. The
        /// CommandParameter is cast to CFormField, and the sender is this template, so only
        /// subscribers registered with AttachmentTemplate as sender type receive the message.
        /// </summary>
        public ICommand AttachmentCommand => new Command<CFormField>((ParentFormField) => {
            MessagingCenter.Send(this, "AttachmentCommand", ParentFormField);
        });
        public ICommand PhotoCommand => new Command<CFormField>((ParentFormField) => {
            MessagingCenter.Send(this, "PhotoCommand", ParentFormField);
        });
        public ICommand AnnotateCommand => new Command<CFormField>((ParentFormField) => {
            // The index is cleared before sending, so the AnnotateCommand handler never sees a
            // slot left over from an earlier open, edit or delete.
            ParentFormField.FieldValue.SelectedAttachmentIndex = null;
            MessagingCenter.Send(this, "AnnotateCommand", ParentFormField);
        });
        public ICommand AttachMediaCommand => new Command<CFormField>((ParentFormField) => {
            MessagingCenter.Send(this, "AttachMediaCommand", ParentFormField);
        });
        public ICommand CommentsCommand => new Command<CFormField>((ParentFormField) => {
            // Because the sender is a string, MessagingCenter delivers this message only to
            // subscribers whose sender type is string, not to those registered for
            // AttachmentTemplate.
            MessagingCenter.Send("GLOBAL", "CommentsCommand", ParentFormField);
        });
        /// <summary>
        /// Slot numbers count from 1 and indexes from 0, so Attachment_1 uses 0 and Attachment_3
        /// uses 2. The index is set before the message is sent so the OpenAttachmentCommand handler
        /// can read it.
        /// </summary>
        public ICommand Attachment_1_Open => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 0;
            MessagingCenter.Send("GLOBAL", "OpenAttachmentCommand", ParentFormField);
        });
        /// <summary>
        /// Edit sends the same AnnotateCommand message as the general annotate action, but with a
        /// slot index set instead of null, which lets the handler tell the two apart.
        /// </summary>
        public ICommand Attachment_1_Edit => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 0;
            MessagingCenter.Send(this, "AnnotateCommand", ParentFormField);
        });
        /// <summary>
        /// The field is passed with index 0 set, and the delete itself is left to whichever
        /// subscriber handles DeleteAttachmentCommand.
        /// </summary>
        public ICommand Attachment_1_Delete => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 0;
            MessagingCenter.Send(this, "DeleteAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_2_Open => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 1;
            MessagingCenter.Send("GLOBAL", "OpenAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_2_Edit => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 1;
            MessagingCenter.Send(this, "AnnotateCommand", ParentFormField);
        });
        public ICommand Attachment_2_Delete => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 1;
            MessagingCenter.Send(this, "DeleteAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_3_Open => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 2;
            MessagingCenter.Send("GLOBAL", "OpenAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_3_Edit => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 2;
            MessagingCenter.Send(this, "AnnotateCommand", ParentFormField);
        });
        public ICommand Attachment_3_Delete => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 2;
            MessagingCenter.Send(this, "DeleteAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_4_Open => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 3;
            MessagingCenter.Send("GLOBAL", "OpenAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_4_Edit => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 3;
            MessagingCenter.Send(this, "AnnotateCommand", ParentFormField);
        });
        public ICommand Attachment_4_Delete => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 3;
            MessagingCenter.Send(this, "DeleteAttachmentCommand", ParentFormField);
        });
        /// <summary>
        /// Slot 5 uses index 4, the highest index any command here sets.
        /// </summary>
        public ICommand Attachment_5_Open => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 4;
            MessagingCenter.Send("GLOBAL", "OpenAttachmentCommand", ParentFormField);
        });
        public ICommand Attachment_5_Edit => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 4;
            MessagingCenter.Send(this, "AnnotateCommand", ParentFormField);
        });
        public ICommand Attachment_5_Delete => new Command<CFormField>((ParentFormField) => {
            ParentFormField.FieldValue.SelectedAttachmentIndex = 4;
            MessagingCenter.Send(this, "DeleteAttachmentCommand", ParentFormField);
        });
    }
}
