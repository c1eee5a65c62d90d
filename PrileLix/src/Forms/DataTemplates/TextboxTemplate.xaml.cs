/*
 * Grid template for a text box whose comments command broadcasts its form field app-wide through
 * MessagingCenter.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextboxTemplate : Grid
    {
        public ICommand CommentsCommand => new Command<CFormField>((ParentFormField) =>
        {
            // Only subscribers registered for a string sender, a CFormField argument and
            // "CommentsCommand" receive this.
            MessagingCenter.Send<string, CFormField>("GLOBAL", "CommentsCommand", ParentFormField);
        });

        public TextboxTemplate()
        {
            InitializeComponent();
        }
    }
}
