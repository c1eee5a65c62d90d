/*
 * Shows a searchable list of selectable items and hands the whole list to a caller's callback on
 * save. The list view starts bound to the same list it filters from. Typing builds a filtered
 * copy, and empty text rebinds the original. Save and Clear All share the Busy flag to ignore
 * repeat taps.
 */
using PrileLix.Model;
using PrileLix.Utility;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericMultiSelectPage : ContentPage
    {
        private readonly Action onCancel;
        private readonly Action<object> onSelected;
        public List<CGenericSelectionObject> SelectionObjectList = new List<CGenericSelectionObject>();
        public List<CGenericSelectionObject> FilteredSelectionObjectList = new List<CGenericSelectionObject>();
        public CBusy Busy { get; set; } = new CBusy();

        /// <summary>
        /// Runs the three-argument constructor first, so the list and title are set before the
        /// callbacks are stored.
        /// </summary>
        public GenericMultiSelectPage(List<CGenericSelectionObject> GenericSelectionObjectList, bool IsModal
            , string PageTitle, Action onCancel, Action<object> onSelected)
            : this(GenericSelectionObjectList, IsModal, PageTitle)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        public GenericMultiSelectPage(List<CGenericSelectionObject> GenericSelectionObjectList, bool IsModal = true
            , string PageTitle = "Select Items")
        {
            InitializeComponent();
            SelectionObjectList = GenericSelectionObjectList;
            // Both fields point at one list object until the first search builds a separate
            // filtered list.
            FilteredSelectionObjectList = SelectionObjectList;
            GenericListView.ItemsSource = FilteredSelectionObjectList;
            Busy.IsUserInModal = IsModal;
            // The title is set only for pushed pages, and a modal page leaves it unset.
            if (!Busy.IsUserInModal)
            {
                Title = PageTitle;
            }
        }

        private void GenericSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilteredSelectionObjectList = new List<CGenericSelectionObject>();
            if (GenericSearchBar.Text != null && GenericSearchBar.Text.Length > 0)
            {
                // Matches case-insensitively anywhere in Name or Description, so "ab" matches an
                // item named "Table".
                FilteredSelectionObjectList.AddRange(SelectionObjectList.FindAll(o =>
                    o.Name.ToLower().Contains(GenericSearchBar.Text.ToLower())
                    || o.Description.ToLower().Contains(GenericSearchBar.Text.ToLower())));
            }
            else
            {
                FilteredSelectionObjectList = SelectionObjectList;
            }
            GenericListView.ItemsSource = FilteredSelectionObjectList;
        }

        void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;
            // The full list is passed rather than the filtered one, so selections on items hidden
            // by the search are kept.
            if (onSelected != null)
                onSelected(SelectionObjectList);
            if (Busy.IsUserInModal)
                Navigation.PopModalAsync(false);
            else
                Navigation.PopAsync();
            // The pop is started without awaiting it, so the flag clears before navigation
            // finishes.
            Busy.IsPageBusy = false;
        }

        void ClearAllButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;
            foreach (CGenericSelectionObject GenericSelectionObject in SelectionObjectList)
            {
                GenericSelectionObject.IsSelected = false;
            }
            // Emptying the search text lets the TextChanged handler rebind the full list.
            GenericSearchBar.Text = "";
            Busy.IsPageBusy = false;
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            // Leaves without calling the selection callback.
            if (Busy.IsUserInModal)
                Navigation.PopModalAsync(false);
            else
                Navigation.PopAsync();
        }
    }
}
