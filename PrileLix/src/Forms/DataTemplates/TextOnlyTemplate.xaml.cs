/*
 * Grid-based view whose layout comes from compiled XAML; the constructor only loads that markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextOnlyTemplate : Grid
    {
        public TextOnlyTemplate()
        {
            InitializeComponent();
        }
    }
}
