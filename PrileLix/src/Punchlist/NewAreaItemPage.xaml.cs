/*
 * Modal page for adding named items to an area given by the caller. Save stores one item and
 * closes the page, Save-and-new stores one and clears the entry for the next item, and Back closes
 * without saving. IsPageBusy makes repeated taps return early while a handler is still running, so
 * a double tap cannot pop the page twice. Each saved item is also appended to the caller's area.
 */
using PrileLix.Utility;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Punchlist
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewAreaItemPage : ContentPage
    {
        public bool IsPageBusy;

        public CArea SelectedArea = new CArea();

        public NewAreaItemPage(CArea ParentArea)
        {
            InitializeComponent();
            this.BindingContext = this;

            // Keeps the caller's area object itself, so items added to its AreaItems are visible
            // to the caller after the page closes.
            SelectedArea = ParentArea;
            AreaNameLabel.Text = SelectedArea.AreaName;
        }

        private async void SaveButton_Clicked(object sender, System.EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            SaveAreaItem();
            // The page closes only after the item is saved and added to the area.
            await Navigation.PopModalAsync(false);

            // Cleared only after the pop completes, so taps made during the pop are ignored.
            IsPageBusy = false;
        }

        private void SaveAndNewButton_Clicked(object sender, System.EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            SaveAreaItem();
            // Clearing the entry leaves the page open with an empty name ready for the next item.
            AreaItemNameEntry.Text = "";

            IsPageBusy = false;
        }

        private async void BackButton_Clicked(object sender, System.EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;
            await Navigation.PopModalAsync(false);
            IsPageBusy = false;
        }

        private bool SaveAreaItem()
        {
            bool isError = false;

            var myAreaItem = new CAreaItem();
            myAreaItem.AreaID = SelectedArea.AreaID;
            // Null text becomes an empty string and surrounding spaces are removed, so "  Door "
            // is saved as "Door".
            myAreaItem.DisplayName = (AreaItemNameEntry.Text ?? "").Trim();
            myAreaItem.SaveAreaItem();
            // The item is saved before it is added to the area's in-memory list.
            SelectedArea.AreaItems.Add(myAreaItem);

            return isError;
        }

        protected override void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            // Focusing the entry when the page shows puts the cursor in the name field right away.
            AreaItemNameEntry.Focus();
        }
    }
}
