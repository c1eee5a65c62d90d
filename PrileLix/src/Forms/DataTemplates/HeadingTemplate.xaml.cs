/*
 * Code-behind for a Grid whose contents come from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HeadingTemplate : Grid
    {
        public HeadingTemplate()
        {
            // Loads the XAML-declared children; skipping it leaves the grid empty.
            InitializeComponent();
        }
    }
}
