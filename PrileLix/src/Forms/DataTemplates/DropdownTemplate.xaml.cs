/*
 * Grid view whose two commands pass the bound CFormField to MessagingCenter subscribers rather
 * than handling it here.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropdownTemplate : Grid
    {
        /// <summary>
        /// Each read builds a new Command, which sends the string "GLOBAL" as sender and its
        /// parameter as the message argument.
        /// </summary>
        public ICommand DropDownSelectionCommand => new Command<CFormField>((ParentFormField) => MessagingCenter.Send("GLOBAL", "DropDownSelectionCommand", ParentFormField));

        public ICommand CommentsCommand => new Command<CFormField>((ParentFormField) => MessagingCenter.Send("GLOBAL", "CommentsCommand", ParentFormField));

        public DropdownTemplate()
        {
            InitializeComponent();
        }
    }
}
