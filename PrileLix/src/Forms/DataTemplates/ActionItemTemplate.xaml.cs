/*
 * A form-field grid template whose commands hand the tapped field to MessagingCenter subscribers
 * instead of acting on it.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionItemTemplate : Xamarin.Forms.Grid
    {

        public ICommand DropDownSelectionCommand
        {
            get
            {
                // A new command is built on each read; subscribers must use sender type string,
                // argument type CFormField and this message name.
                return new Command<CFormField>(ParentFormField =>
                {
                    MessagingCenter.Send("GLOBAL", "DropDownSelectionCommand", ParentFormField);
                });
            }
        }

        public ICommand CommentsCommand
        {
            get
            {
                return new Command<CFormField>(ParentFormField =>
                {
                    // Works like the drop-down command and differs only by message name.
                    MessagingCenter.Send("GLOBAL", "CommentsCommand", ParentFormField);
                });
            }
        }

        public ActionItemTemplate()
        {
            InitializeComponent();
        }
    }
}
