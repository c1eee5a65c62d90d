/*
 * A modal page for choosing how a deficiency list is sorted and filtered: sort field, sort
 * direction, company and a set of statuses, all kept on one CSortingCriteria object. The page
 * binds to itself, so its XAML reads Busy and SortCriteria directly. The company and status
 * handlers open selection pages and write the picked values back into SortCriteria from those
 * pages' callbacks. Apply passes SortCriteria to the onSelected callback and closes the page; Back
 * closes it without calling that callback. Every handler checks and sets Busy.IsPageBusy first, so
 * taps made while one is still running are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFImageLoading.Forms;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Page = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace PrileLix.Punchlist
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeficiencyListSortPage
    {
        /// <summary>
        /// Stored by the callback constructor and not called anywhere on this page.
        /// </summary>
        private readonly Action onCancel;

        /// <summary>
        /// Receives the SortCriteria object when Apply is pressed; it is only set through the
        /// three-argument constructor.
        /// </summary>
        private readonly Action<Object> onSelected;

        public CBusy Busy { get; set; } = new CBusy();

        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();


        /// <summary>
        /// Builds the pickers through the one-argument constructor first, then stores the
        /// callbacks.
        /// </summary>
        public DeficiencyListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<Object> onSelected) : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        public DeficiencyListSortPage(CSortingCriteria SortCriteria)
        {
            this.InitializeComponent();

            this.SortCriteria = SortCriteria;

            // The IDs are 1, 2, 3 and 6, not consecutive, so an option's ID does not match its
            // position in the list.
            var lstSortByOptions = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject() {ObjectID = 1, Name = "Status"},
                new CGenericSelectionObject() {ObjectID = 2, Name = "Date Created"},
                new CGenericSelectionObject() {ObjectID = 3, Name = "Company"},
                new CGenericSelectionObject() {ObjectID = 6, Name = "Doc Number"},
            };
            SortByPicker.ItemsSource = lstSortByOptions;
            // The current sort type is found by its display text among the picker's items. A text
            // with no match gives index -1, which leaves the picker with nothing selected.
            SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(this.SortCriteria.SortingType));

            // Ascending has ID 1 and Descending has ID 0.
            var lstOrderByOptions = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject() {ObjectID = 1, Name = "Ascending"},
                new CGenericSelectionObject() {ObjectID = 0, Name = "Descending"}
            };
            SortOrderPicker.ItemsSource = lstOrderByOptions;
            SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(this.SortCriteria.IsAscending ? "Ascending" : "Descending");

            // This is set last so that bindings to Busy and SortCriteria see the criteria assigned
            // above.
            BindingContext = this;
        }


        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (this.Busy.IsPageBusy)
            {
                return;
            }
            this.Busy.IsPageBusy = true;

            // The callback runs before the page closes, so the caller gets the criteria while this
            // page is still on the stack.
            onSelected(SortCriteria);
            await Navigation.PopModalAsync(false);

            this.Busy.IsPageBusy = false;
        }


        public async void CompanyLabel_Tapped(object sender, EventArgs e)
        {
            if (this.Busy.IsPageBusy)
            {
                return;
            }
            this.Busy.IsPageBusy = true;
            // This flag is set here but not cleared anywhere in this page.
            this.Busy.IsUserInModal = true;

            var lstSelectionOptions = new List<CGenericSelectionObject>();
            // Selecting this ID 0 entry clears the company filter in the callback below.
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = "-- Clear Selection --", Description = "", ObjectID = 0 });
            foreach (var Company in Contacts.CCompany.GetFromStorage(SortCriteria.Job))
            {
                lstSelectionOptions.Add(new CGenericSelectionObject() { Name = Company.CompanyName, Description = "", ObjectID = Company.CompanyID });
            }
            // All entries are sorted by name, including the clear entry, so its place depends on
            // how its text compares with the company names.
            lstSelectionOptions = lstSelectionOptions.OrderBy(t => t.Name).ToList();

            await Navigation.PushModalAsync(new GenericSelectionPage(lstSelectionOptions, true, "Select Company", async () =>
            {
                await this.Navigation.PopModalAsync(false);
            },
            async item =>
            {
                var Item = (CGenericSelectionObject)item;

                if (Item != null)
                {
                    var c = new Contacts.CCompany() { CompanyID = Item.ObjectID, CompanyName = Item.Name };

                    // A positive ID sets the company filter. ID 0, the clear entry, replaces it
                    // with an empty CCompany. A null item leaves the filter unchanged.
                    if (c.CompanyID > 0)
                    {
                        SortCriteria.Company = c;
                    }
                    else
                    {
                        SortCriteria.Company = new Contacts.CCompany();
                    }
                }
            }));

            // Busy is released once the selection page has been pushed, not when the user makes a
            // choice.
            this.Busy.IsPageBusy = false;
        }


        private async void StatusFilter_Tapped(object sender, EventArgs e)
        {
            if (this.Busy.IsPageBusy)
            {
                return;
            }
            this.Busy.IsPageBusy = true;

            var lstSelectionOptions = new List<CGenericSelectionObject>();
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.NEW), ObjectID = (int)CDeficiency.eDeficiencyStatus.NEW });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.OPEN), ObjectID = (int)CDeficiency.eDeficiencyStatus.OPEN });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.ISSUED_TO_TRADE), ObjectID = (int)CDeficiency.eDeficiencyStatus.ISSUED_TO_TRADE });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.PENDING_REINSPECTION), ObjectID = (int)CDeficiency.eDeficiencyStatus.PENDING_REINSPECTION });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.UNFINISHED_WORK), ObjectID = (int)CDeficiency.eDeficiencyStatus.UNFINISHED_WORK });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.WARRANTY_WORK), ObjectID = (int)CDeficiency.eDeficiencyStatus.WARRANTY_WORK });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.OWNER_REVIEW), ObjectID = (int)CDeficiency.eDeficiencyStatus.OWNER_REVIEW });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.CLOSED), ObjectID = (int)CDeficiency.eDeficiencyStatus.CLOSED });
            lstSelectionOptions.Add(new CGenericSelectionObject() { Name = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.VOID), ObjectID = (int)CDeficiency.eDeficiencyStatus.VOID });

            // Statuses already in the criteria start out ticked on the multi-select page.
            foreach (var Status in SortCriteria.DeficiencyStatuses)
            {
                lstSelectionOptions.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }

            await Navigation.PushModalAsync(new GenericMultiSelectPage(lstSelectionOptions, true, "Select Statuses", async () =>
            {
                await this.Navigation.PopModalAsync(false);
            },
            async item =>
            {
                var Items = (List<CGenericSelectionObject>)item;

                // The status list is reconciled item by item rather than rebuilt. For example,
                // starting with {OPEN, CLOSED}, if the user unticks CLOSED and ticks VOID, CLOSED
                // is removed and VOID is added, giving {OPEN, VOID}. The Exists check before Add
                // keeps duplicates out.
                foreach (var Item in Items)
                {
                    if (SortCriteria.DeficiencyStatuses.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                    {
                        SortCriteria.DeficiencyStatuses.RemoveAll(t => (int)t == Item.ObjectID);
                    }

                    if (!SortCriteria.DeficiencyStatuses.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                    {
                        SortCriteria.DeficiencyStatuses.Add((CDeficiency.eDeficiencyStatus)Item.ObjectID);
                    }
                }

                // The statuses were changed inside a list, so all property notifications are
                // raised to refresh the bound views.
                SortCriteria.TriggerAllPropertiesChanged();
            }));

            this.Busy.IsPageBusy = false;
        }


        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (this.Busy.IsPageBusy)
            {
                return;
            }
            this.Busy.IsPageBusy = true;
            
            // Closes the page without calling onSelected.
            await this.Navigation.PopModalAsync(false);

            this.Busy.IsPageBusy = false;
        }


        protected override void OnAppearing()
        {
            // Sets the shared CDevice flag each time this page appears.
            CDevice.IsOnAppearingAllowedToExecute = true;
        }
    }
}
