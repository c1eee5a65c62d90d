/*
 * Code-behind for a XAML-compiled content page; the constructor only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Documents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CrisisPage : ContentPage
    {
        public CrisisPage()
        {
            InitializeComponent();
        }
    }
}
