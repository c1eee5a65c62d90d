/*
 * Grid data template whose command relays a form field to application-wide subscribers through
 * MessagingCenter.
 */
using PrileLix.CustomControls;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateTemplate : Grid
    {
        public ICommand CommentsCommand
        {
            get
            {
                // Each read of the property builds a new Command, which takes the CFormField
                // passed as its parameter.
                return new Command<CFormField>((CFormField ParentFormField) =>
                {
                    // Only subscribers registered for sender type string, argument type CFormField
                    // and message "CommentsCommand" receive this.
                    MessagingCenter.Send<string, CFormField>("GLOBAL", "CommentsCommand", ParentFormField);
                });
            }
        }
        public DateTemplate()
        {
            InitializeComponent();

        }
    }
}
