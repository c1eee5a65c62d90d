/*
 * A XAML-compiled Grid whose CommentsCommand passes its CFormField parameter to MessagingCenter
 * subscribers of the "CommentsCommand" message.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Command = Xamarin.Forms.Command;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Toggle3Template : Grid
    {
        public ICommand CommentsCommand
        {
            get
            {
                // Each read of the property builds a new Command instance.
                return new Command<CFormField>((ParentFormField) =>
                {
                    // Subscribers must register with a string sender type and CFormField argument
                    // to receive this.
                    MessagingCenter.Send("GLOBAL", "CommentsCommand", ParentFormField);
                });
            }
        }
        public Toggle3Template()
        {
            InitializeComponent();
        }
    }
}
