/*
 * A Grid view whose layout comes from compiled XAML.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates {
	[XamlCompilation( XamlCompilationOptions.Compile )]
	public partial class HazardAssessmentTemplate : Grid {
		public HazardAssessmentTemplate() {
			// Builds the XAML-declared child elements into this Grid.
			InitializeComponent();
		}
	}
}
