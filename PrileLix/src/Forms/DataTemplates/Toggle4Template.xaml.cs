/*
 * A Grid template exposing a command that, when run with a CFormField, broadcasts that field
 * through MessagingCenter under "CommentsCommand", with the string "GLOBAL" as sender.
 */
using System.Windows.Input;
using PrileLix.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Toggle4Template : Grid
    {
        public ICommand CommentsCommand
        {
            get
            {
                // Each read of the property builds a new Command, so bindings do not share one
                // instance.
                return new Command<CFormField>((ParentFormField) =>
                {
                    MessagingCenter.Send("GLOBAL", "CommentsCommand", ParentFormField);
                });
            }
        }
        public Toggle4Template()
        {
            InitializeComponent();
        }
    }
}
