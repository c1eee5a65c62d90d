/*
 * Code-behind for a Xamarin.Forms template that publishes a form field through MessagingCenter
 * when its media command runs.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MediaTemplate
    {
        public MediaTemplate() => InitializeComponent();
        /// <summary>
        /// Each read creates a new Command; subscribers receive this template as sender and the
        /// field as argument.
        /// </summary>
        public ICommand MediaOpenCommand => new Command<CFormField>(ParentFormField => {
                MessagingCenter.Send(this, "MediaOpenCommand", ParentFormField);
            }
        );
    }
}
