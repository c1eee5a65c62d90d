/*
 * Shows a form field's drop-down options in a list that can be filtered by search text. When an
 * option is picked, the choice is written into a copy of the field and published through
 * MessagingCenter as "DropDownSelectionUpdated", and the page then closes itself. The caller gets
 * the chosen value only through that message, because the page never changes the field object
 * passed to it.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropDownSelectionPage : ContentPage
    {
        public bool IsPageBusy = false;
        public List<CFormFieldDropDownOption> SelectionObjectList = new List<CFormFieldDropDownOption>();
        public List<CFormFieldDropDownOption> FilteredSelectionObjectList = new List<CFormFieldDropDownOption>();
        public CFormField SelectedFormField = new CFormField();

        public DropDownSelectionPage(String PageTitle, CFormField FormField)
        {
            InitializeComponent();

            // Serialising and deserialising through JSON builds a separate CFormField, so setting
            // the option below leaves the caller's field unchanged.
            SelectedFormField = JsonConvert.DeserializeObject<CFormField>(JsonConvert.SerializeObject(FormField));
            SelectionObjectList = SelectedFormField.DropDownOptions;

            // The filtered list starts as the same list object as the full option list, so before
            // any search every option is shown.
            FilteredSelectionObjectList = SelectionObjectList;
            ListView.ItemsSource = FilteredSelectionObjectList;

            Title = PageTitle;
        }

        private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if(IsPageBusy)
            {
                return;
            }
            // The flag makes a selection event raised while this handler is still running return
            // at once.
            IsPageBusy = true;

            ListView lv = (ListView)sender;
            SelectedFormField.FieldValue.SelectedDropDownOption = (CFormFieldDropDownOption) lv.SelectedItem;

            // Subscribers receive the copied field with its selected option already set, and the
            // message goes out before the page is popped.
            MessagingCenter.Send(this, "DropDownSelectionUpdated", SelectedFormField);
            Navigation.PopAsync();

            IsPageBusy = false;
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilteredSelectionObjectList = new List<CFormFieldDropDownOption>();

            if(SearchBar.Text != null && SearchBar.Text.Length > 0)
            {
                // Both sides are lower-cased, so matching is a case-insensitive substring test;
                // searching "pum" keeps an option with the text "Water Pump".
                FilteredSelectionObjectList.AddRange(SelectionObjectList.FindAll(o => o.Text.ToLower().Contains(SearchBar.Text.ToLower())));
            }
            else
            {
                // A null or empty search restores the full option list.
                FilteredSelectionObjectList = SelectionObjectList;
            }

            ListView.ItemsSource = FilteredSelectionObjectList;
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }
    }
}
