/*
 * Lets the user edit a CSortingCriteria in a modal page: the sort field, the sort direction, and
 * multi-select filters on RFI statuses and types. The constructor fills two pickers from fixed
 * option lists and preselects the entries that match the criteria it was given. Tapping the status
 * or type filter opens a GenericMultiSelectPage with the current choices ticked, and its confirm
 * callback brings the criteria's lists in line with the returned selections. Apply passes the
 * criteria to the onSelected callback and closes the page, while Back only closes it. Every
 * handler checks Busy.IsPageBusy first, so repeated taps do nothing while one is already running.
 */
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Forms;

namespace PrileLix.RFIs
{
    public partial class RFIListSortPage : ContentPage
    {
        /// <summary>
        /// Shared re-entry flag that every event handler sets while it runs and clears when it
        /// finishes.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();
        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();

        readonly Action onCancel;
        /// <summary>
        /// Receives the criteria object when Apply is pressed.
        /// </summary>
        readonly Action<object> onSelected;

        /// <summary>
        /// Runs the picker setup in the one-argument constructor first, then stores the callbacks.
        /// </summary>
        public RFIListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected)
            : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        public RFIListSortPage(CSortingCriteria SortCriteria)
        {
            InitializeComponent();
            this.SortCriteria = SortCriteria;

            // Sort By
            var SortByOptions = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject() { ObjectID = 2, Name = "Date Created"},
                new CGenericSelectionObject() { ObjectID = 6, Name = "Doc Number"}
            };

            SortByPicker.ItemsSource = SortByOptions;
            // Looks up the text from GetSortingTypeText among the picker's items. If that text is
            // not one of them, IndexOf returns -1 and the picker shows no selection.
            SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(this.SortCriteria.SortingType));

            // Sort Order
            var OrderOptions = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject() { ObjectID = 1, Name = "Ascending"},
                new CGenericSelectionObject() { ObjectID = 0, Name = "Descending"}
            };

            SortOrderPicker.ItemsSource = OrderOptions;
            // IsAscending true selects "Ascending" at index 0, and false selects "Descending" at
            // index 1.
            SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(this.SortCriteria.IsAscending ? "Ascending" : "Descending");

            BindingContext = this;
        }

        private async void StatusFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            // Get Selection Options
            var Options = new List<CGenericSelectionObject>();
            // Builds one option per enum value, using the value's integer as ObjectID so the
            // selection can be cast back later.
            foreach (CRFI.eStatus Status in Enum.GetValues(typeof(CRFI.eStatus)))
            {
                Options.Add(new CGenericSelectionObject()
                {
                    Name = CRFI.GetStatusText(Status, false),
                    ObjectID = (int)Status
                });
            }

            // Preselect current options
            foreach (CRFI.eStatus Status in SortCriteria.RFIStatuses)
            {
                // Each stored status must match an enum value, because First throws if no option
                // has that ID.
                Options.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }

            // Display selection page
            await Navigation.PushModalAsync(new GenericMultiSelectPage(Options, true, "Select Statuses", async () =>
            {
                // Cancel only closes the selection page and leaves the criteria unchanged.
                await Navigation.PopModalAsync(false);
            }, async (item) =>
            {
                // Brings the list in line with the returned options. For example, with statuses
                // {A}, clearing A and ticking B removes A and adds B. The Exists checks keep
                // duplicates out.
                foreach (CGenericSelectionObject Item in (List<CGenericSelectionObject>)item)
                {
                    // Remove statuses not selected
                    if (SortCriteria.RFIStatuses.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                    {
                        SortCriteria.RFIStatuses.RemoveAll(t => (int)t == Item.ObjectID);
                    }

                    // Add selected statuses
                    if (!SortCriteria.RFIStatuses.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                    {
                        SortCriteria.RFIStatuses.Add((CRFI.eStatus)Item.ObjectID);
                    }
                }

                // Raises change notifications so bindings reflect the list that was edited in
                // place.
                SortCriteria.TriggerAllPropertiesChanged();
            }));

            // Clears once the push has completed, not when the selection page closes.
            Busy.IsPageBusy = false;
        }
        private async void TypeFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            // Get Selection Options
            var Options = new List<CGenericSelectionObject>();
            // Option names come from the enum's ToString, unlike statuses, which use
            // GetStatusText.
            foreach (CRFI.eType Status in Enum.GetValues(typeof(CRFI.eType)))
            {
                Options.Add(new CGenericSelectionObject()
                {
                    Name = Status.ToString(),
                    ObjectID = (int)Status
                });
            }

            // Preselect current options
            foreach (CRFI.eType Status in SortCriteria.RFITypes)
            {
                Options.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }

            // Display selection page
            await Navigation.PushModalAsync(new GenericMultiSelectPage(Options, true, "Select Types", async () =>
            {
                await Navigation.PopModalAsync(false);
            }, async (item) =>
            {
                foreach (CGenericSelectionObject Item in (List<CGenericSelectionObject>)item)
                {
                    // Remove types not selected
                    if (SortCriteria.RFITypes.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                    {
                        SortCriteria.RFITypes.RemoveAll(t => (int)t == Item.ObjectID);
                    }

                    // Add selected types
                    if (!SortCriteria.RFITypes.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                    {
                        SortCriteria.RFITypes.Add((CRFI.eType)Item.ObjectID);
                    }
                }

                SortCriteria.TriggerAllPropertiesChanged();
            }));

            Busy.IsPageBusy = false;
        }
        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            // Passes the criteria to the caller before the page is dismissed.
            onSelected(SortCriteria);
            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }
        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            // Closes without calling onSelected.
            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        protected override void OnAppearing()
        {
            // Sets the shared device flag every time this page appears.
            CDevice.IsOnAppearingAllowedToExecute = true;
        }
    }
}
