using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Toggle2Template : Grid
    {
        /// <summary>
        /// Each read builds a new Command; subscribers only receive it when registered with sender
        /// type string and argument CFormField.
        /// </summary>
        public ICommand CommentsCommand => new Command<CFormField>((ParentFormField) =>
        {
        //Broadcast on the GLOBAL channel the event CommentsCommand with the params (CFormField ParentFormField)
        MessagingCenter.Send<string, CFormField>
                                        ("GLOBAL", "CommentsCommand", ParentFormField);
     });


        public Toggle2Template()
        {
            InitializeComponent();
        }
    }
}
