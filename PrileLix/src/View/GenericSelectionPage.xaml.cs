/*
 * Shows a list of selection objects and lets the user narrow it with a case-insensitive search
 * over each item's name and description. Tapping an item passes it to the onSelected callback if
 * one was given; otherwise the item is sent as the MessagingCenter message
 * "GenericSelectionObjectPicked". After either path, the page closes itself, modally or from the
 * navigation stack depending on IsModalPopup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Model;
using PrileLix.Utility;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericSelectionPage : ContentPage
    {
        private readonly Action onCancel;
        private readonly Action<object> onSelected;

        public List<CGenericSelectionObject> SelectionObjectList = new List<CGenericSelectionObject>();
        public List<CGenericSelectionObject> FilteredSelectionObjectList = new List<CGenericSelectionObject>();

        /// <summary>
        /// Chains to the three-argument constructor first, so the list, modal mode and title are
        /// set before the callbacks are stored.
        /// </summary>
        public GenericSelectionPage(List<CGenericSelectionObject> GenericSelectionObjectList, bool IsModal, string PageTitle, Action onCancel, Action<object> onSelected) : this(GenericSelectionObjectList, IsModal, PageTitle)
        {
             
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        public GenericSelectionPage(List<CGenericSelectionObject> GenericSelectionObjectList, bool IsModal = true, string PageTitle = "Select Option")
        {
            InitializeComponent();
            this.SelectionObjectList = GenericSelectionObjectList;
            // At first the filtered list is the same instance as the full list, not a copy.
            FilteredSelectionObjectList = this.SelectionObjectList;
            GenericListView.ItemsSource = FilteredSelectionObjectList;
            IsModalPopup = IsModal;
            if (!IsModalPopup)
                Title = PageTitle;
        }

        public bool IsModalPopup = true;

        public bool IsPageBusy = false;

        private void GenericListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Ignores a new selection while an earlier one is still being handled.
            if (IsPageBusy)
                return;
            IsPageBusy = true;

            var Selected = (CGenericSelectionObject)((ListView)sender).SelectedItem;

            // A supplied callback takes the place of the message, so subscribers only hear about
            // picks from pages built without one.
            if (onSelected != null)
            {
                onSelected(Selected);
            }
            else
            {
                MessagingCenter.Send<GenericSelectionPage, CGenericSelectionObject>(this, "GenericSelectionObjectPicked", Selected);
            }

            // A modal page is popped without animation, while a pushed page uses the default pop.
            if (IsModalPopup)
                Navigation.PopModalAsync(false);
            else
                Navigation.PopAsync();

            IsPageBusy = false;
        }

        private void GenericSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilteredSelectionObjectList = new List<CGenericSelectionObject>();
            if (GenericSearchBar.Text != null && GenericSearchBar.Text.Length > 0)
            {
                // Both sides are lowercased, so the text "ab" matches a Name of "Cab" and a
                // Description of "ABC".
                FilteredSelectionObjectList.AddRange(SelectionObjectList.FindAll(o => o.Name.ToLower().Contains(GenericSearchBar.Text.ToLower()) || o.Description.ToLower().Contains(GenericSearchBar.Text.ToLower())));

            }
            else
            { FilteredSelectionObjectList = SelectionObjectList; }
            GenericListView.ItemsSource = FilteredSelectionObjectList;
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
           // Closes the page without calling either callback or sending a message.
           if (IsModalPopup)
                Navigation.PopModalAsync(false);
           else
                Navigation.PopAsync();
        }

        protected override void OnAppearing()
        {
            // If the shared flag is false, this appearance is skipped and the flag is set back to
            // true, so only one appearance is skipped.
            if (CDevice.IsOnAppearingAllowedToExecute == false)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

        }
    }
}
