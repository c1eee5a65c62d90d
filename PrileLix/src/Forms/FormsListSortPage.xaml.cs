/*
 * A modal page for editing a CSortingCriteria in place. Two pickers show the sort field and sort
 * order, and tapping the status filter opens a multi-select page whose result is merged back into
 * the criteria's status list. Apply hands the same criteria object to the onSelected callback and
 * closes the page. The Busy flag blocks handlers from running again while a navigation is awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrileLix.Model;
using PrileLix.View;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PrileLix.Model.CSortingCriteria;

namespace PrileLix.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FormsListSortPage : ContentPage
	{
        public Utility.CBusy Busy { get; set; } = new Utility.CBusy();
        private readonly Action onCancel;
        private readonly Action<object> onSelected;

        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();
        /// <summary>
        /// Chains to the single-argument constructor, so InitializeComponent and the picker setup
        /// run before the callbacks are stored.
        /// </summary>
        public FormsListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected) : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }
        public FormsListSortPage(CSortingCriteria SortCriteria)
		{
			InitializeComponent();

            this.SortCriteria = SortCriteria;

            List<CGenericSelectionObject> SortByList = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject { ObjectID = 6, Name = "Doc Number"},
                new CGenericSelectionObject { ObjectID = 2, Name = "Date Created"}
            };

            SortByPicker.ItemsSource = SortByList;
            // The current sort type is matched to a picker item by its display text; if no item's
            // text matches, IndexOf returns -1 and no item is selected.
            SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(this.SortCriteria.SortingType));

            // ObjectID 1 stands for ascending and 0 for descending.
            List<CGenericSelectionObject> SortOrderList = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject { ObjectID = 1, Name = "Ascending"},
                new CGenericSelectionObject { ObjectID = 0, Name = "Descending"}
            };

            SortOrderPicker.ItemsSource = SortOrderList;
            SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(this.SortCriteria.IsAscending ? "Ascending" : "Descending");


            // The page is its own binding context, so the XAML can bind to Busy and SortCriteria.
            this.BindingContext = this;

        }

        private async void StatusFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;

          
            List<CGenericSelectionObject> StatusList = new List<CGenericSelectionObject>();
            // Builds one entry for each eStatus value, using the numeric value of the enum as
            // ObjectID.
            foreach (CForm.eStatus Status in (CForm.eStatus[])Enum.GetValues(typeof(CForm.eStatus)))
            {
                StatusList.Add(new CGenericSelectionObject { Name = CForm.GetStatusText(Status, false), ObjectID = (int)Status });
            }

            foreach (CForm.eStatus Status in SortCriteria.FormStatuses)
            {
                // Pre-selects the statuses already in the criteria. First throws if a stored
                // status has no matching entry.
                StatusList.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }

            await Navigation.PushModalAsync(new GenericMultiSelectPage(StatusList, true, "Select Statuses",
               onCancel: async () =>
               {
                   await Navigation.PopModalAsync(false);
               },
               onSelected: async (item) =>
               {
                   // Merges the result into the criteria: deselected statuses are removed, newly
                   // selected ones are added, and the rest are left alone. This avoids duplicates.
                   // For example, with {A} stored, returning A deselected and B selected leaves
                   // {B}.
                   foreach (CGenericSelectionObject Item in (List<CGenericSelectionObject>)item)
                   {
                       if (SortCriteria.FormStatuses.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                       {
                           SortCriteria.FormStatuses.RemoveAll(t => (int)t == Item.ObjectID);
                       }

                       if (!SortCriteria.FormStatuses.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                       {
                           SortCriteria.FormStatuses.Add((CForm.eStatus)Item.ObjectID);
                       }
                   }
                   // Raises change notifications so that bound UI shows the new statuses.
                   SortCriteria.TriggerAllPropertiesChanged();
               }));

            // Busy is cleared once the push completes, not when the multi-select page closes.
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Visibility and the running animation are always switched together.
        /// </summary>
        public void ShowLoadingIndicator()
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }

        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;

            // The object passed is the instance given to the constructor, which has already been
            // edited in place.
            onSelected(SortCriteria);

            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;

            // Closes without calling onSelected. Status edits already made to the shared criteria
            // object stay in place.
            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }
    }
}
