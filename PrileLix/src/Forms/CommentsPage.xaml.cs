/*
 * Shows a form field's question, its help text if any and its existing comments in an editor, and
 * keeps a JSON round-trip copy of the field. Tapping Done writes the edited text into that copy,
 * broadcasts it under "CommentsUpdated" and pops the page, so subscribers receive the copy rather
 * than the caller's object.
 */
using System;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;

namespace PrileLix.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CommentsPage : ContentPage
	{
        public bool IsPageBusy = false;
		public CFormField SelectedFormField = new CFormField();

		public CommentsPage (string PageTitle, CFormField FormField)
		{
			InitializeComponent ();

            QuestionLabel.Text = FormField.FieldName;
            HelpTextLabel.Text = FormField.HelpText; 
            HelpTextLabel.IsVisible = !String.IsNullOrWhiteSpace(FormField.HelpText);
            TextEditor.Text = FormField.FieldValue.Comments;
            // Serializing and then deserializing builds a separate object, so edits reach the
            // caller's field only through the message.
            SelectedFormField = JsonConvert.DeserializeObject<CFormField>(JsonConvert.SerializeObject(FormField));

            this.Title = PageTitle;
        }

        void DoneNavButton_Clicked(System.Object sender, System.EventArgs e)
        {
            if (IsPageBusy)
                return;
            IsPageBusy = true;

            SelectedFormField.FieldValue.Comments = TextEditor.Text;

            MessagingCenter.Send<CommentsPage, CFormField>(this, "CommentsUpdated", SelectedFormField);
            Navigation.PopAsync();

            IsPageBusy = false;
        }

        protected override void OnAppearing()
        {
            // Focusing the editor when the page appears lets the user start typing at once.
            TextEditor.Focus();
        }
	}
}
