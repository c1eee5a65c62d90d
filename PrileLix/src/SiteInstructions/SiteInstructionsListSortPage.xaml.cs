/*
 * Lets the user choose how the site instruction list is sorted and which statuses it includes,
 * then passes the resulting criteria back through a callback. The constructor fills the sort-by
 * and sort-order pickers and preselects the entries that match the incoming criteria. Tapping the
 * status row opens a multi-select modal, and its result is merged into
 * SortCriteria.SiteInstructionStatuses. The Apply button hands SortCriteria to onSelected and
 * closes this modal. Every handler checks and sets the shared Busy flag, so a second tap is
 * ignored while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Utility;
using PrileLix.Model;
using PrileLix.View;
using static PrileLix.SiteInstructions.CSiteInstruction;

namespace PrileLix.SiteInstructions
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteInstructionsListSortPage : ContentPage
    {
        private readonly Action onCancel;
        /// <summary>
        /// Receives SortCriteria when Apply is pressed.
        /// </summary>
        private readonly Action<object> onSelected;
        public CBusy Busy { get; set; } = new CBusy();
        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();
        /// <summary>
        /// Initializes a new instance of the <see cref="SiteInstructionsListSortPage"/> class.
        /// </summary>
        /// <param name="SortCriteria"></param>
        /// <param name="onCancel"></param>
        /// <param name="onSelected"></param>
        public SiteInstructionsListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected)
            : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        /// <summary>
        /// The entry is preselected by its display text, so this relies on GetSortingTypeText
        /// returning the same strings as the picker item names.
        /// </summary>
        public SiteInstructionsListSortPage(CSortingCriteria SortCriteria)
        {
            this.InitializeComponent();

            this.SortCriteria = SortCriteria;

            List<CGenericSelectionObject> SortByPickerItemList = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject() { ObjectID = 6, Name = "Doc Number" },
                new CGenericSelectionObject() { ObjectID = 7, Name = "Description" },
                new CGenericSelectionObject() { ObjectID = 10, Name = "Date" }
            };

            SortByPicker.ItemsSource = SortByPickerItemList;
            // If the text is not among the picker's items, IndexOf gives -1 and the picker shows
            // no selection.
            SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(SortCriteria.SortingType));

            List<CGenericSelectionObject> SortOrderPickerItemList = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject() { ObjectID = 1, Name = "Ascending" },
                new CGenericSelectionObject() { ObjectID = 0, Name = "Descending" },
            };

            SortOrderPicker.ItemsSource = SortOrderPickerItemList;
            // Any value of IsAscending other than true selects Descending.
            SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(SortCriteria.IsAscending == true ? "Ascending" : "Descending");

            // The page binds to itself, so XAML bindings can reach Busy and SortCriteria.
            BindingContext = this;
        }

        private async void StatusFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            // Holds one selectable entry for every eStatus value, with ObjectID set to the enum's
            // integer value.
            List<CGenericSelectionObject> listFromEnum = new List<CGenericSelectionObject>();

            foreach (eStatus item in Enum.GetValues(typeof(eStatus)))
            {
                listFromEnum.Add(new CGenericSelectionObject()
                {
                    Name = GetStatusText(item, false),
                    ObjectID = (int)item
                });
            }

            foreach (eStatus Status in SortCriteria.SiteInstructionStatuses)
            {
                // Each stored status must be a defined eStatus value, otherwise First throws
                // because no entry matches.
                listFromEnum.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }

            await Navigation.PushModalAsync(new GenericMultiSelectPage(listFromEnum, true, "Select Statuses", async () => await Navigation.PopModalAsync(false),
            async (item) =>
            {
                // Merges the selections into the existing list in place: deselected statuses are
                // removed and newly selected ones are added once, so the list gains no duplicates.
                foreach (CGenericSelectionObject Item in (List<CGenericSelectionObject>)item)
                {
                    if (SortCriteria.SiteInstructionStatuses.Exists(t => (int)t == Item.ObjectID) == true && Item.IsSelected == false)
                    {
                        SortCriteria.SiteInstructionStatuses.RemoveAll(t => (int)t == Item.ObjectID);
                    }

                    if (SortCriteria.SiteInstructionStatuses.Exists(t => (int)t == Item.ObjectID) == false && Item.IsSelected == true)
                    {
                        SortCriteria.SiteInstructionStatuses.Add((eStatus)Item.ObjectID);
                    }
                }

                // Raises change notifications for every property, so bound views show the updated
                // statuses.
                SortCriteria.TriggerAllPropertiesChanged();
            }
            ));

            // PushModalAsync completes once the modal is shown, so the flag clears while the
            // selection page is still open.
            Busy.IsPageBusy = false;
        }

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

        /// <summary>
        /// Closes the page without calling onSelected.
        /// </summary>
        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            await Navigation.PopModalAsync(false);
            Busy.IsPageBusy = false;
        }

        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            // Passes the same SortCriteria object this page has been editing.
            onSelected(SortCriteria);
            await Navigation.PopModalAsync(false);
            Busy.IsPageBusy = false;
        }
    }
}
