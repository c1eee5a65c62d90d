using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Quality
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ITPItemListPage : ContentPage
    {
        public ITPItemListPage()
        {
            InitializeComponent();
        }
    }
}
