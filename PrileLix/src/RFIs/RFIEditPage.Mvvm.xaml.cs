/*
 * Code-behind for a XAML content page compiled ahead of time, whose constructor only builds the
 * interface declared in its markup.
 */
using Debug = System.Diagnostics.Debug;
using PrileLix.Pics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.ViewModels;
using System.Net.Http.Headers;
using Raygun4Xamarin.Forms;
using System.Net.Http;
using Xamarin.Essentials;
using PrileLix.UIComponents;
using Newtonsoft.Json;
using System.Dynamic;

namespace PrileLix.RFIs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RFIEditPage : ContentPage
    {
        public RFIEditPage()
        {
            // Builds the element tree from the page's XAML; any named elements are unassigned
            // until this call runs.
            InitializeComponent();
        }
    }
}
