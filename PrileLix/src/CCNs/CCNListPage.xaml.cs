/*
 * Code-behind for a page built from compiled XAML; the constructor only loads that markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.CCNs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CCNListPage : ContentPage
    {
        public CCNListPage()
        {
            InitializeComponent();
        }
    }
}
