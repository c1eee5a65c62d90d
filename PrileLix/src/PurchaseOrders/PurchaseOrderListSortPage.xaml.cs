/*
 * Modal page for editing a purchase-order CSortingCriteria: two pickers for sort field and
 * direction, plus a company filter picked on a nested GenericSelectionPage. The constructor fills
 * the pickers and preselects entries that match the criteria passed in, and the page binds to
 * itself. Busy.IsPageBusy makes each handler return early while another is still running.
 * SortCriteria is the caller's own object, so a company chosen here is seen by the caller even if
 * Back is pressed; Apply also passes it to onSelected.
 */
using PrileLix.Contacts;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using Shiny;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.PurchaseOrders
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurchaseOrderListSortPage : ContentPage
    {
        private readonly Action onCancel;
        /// <summary>
        /// Stays null when the one-argument constructor is used, so Apply then only closes the
        /// page.
        /// </summary>
        private readonly Action<object> onSelected;

        public CBusy Busy { get; set; } = new CBusy();
        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();

        /// <summary>
        /// Chains to the one-argument constructor, so pickers are built before the callbacks are
        /// stored.
        /// </summary>
        public PurchaseOrderListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected) : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }
        public PurchaseOrderListSortPage(CSortingCriteria SortCriteria)
        {
            InitializeComponent();

            this.SortCriteria = SortCriteria;

            var sortBy = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject(){ ObjectID = 2, Name = "Date Created"},
                new CGenericSelectionObject(){ ObjectID = 7, Name = "Description" },
            };

            SortByPicker.ItemsSource = sortBy;
            // Matches by display text; if the criteria's text is not in the list, IndexOf gives -1
            // and no item is selected.
            SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(SortCriteria.SortingType));

            var sortOrder = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject(){ ObjectID = 1, Name = "Ascending"},
                new CGenericSelectionObject(){ ObjectID = 0, Name = "Descending"}
            };

            SortOrderPicker.ItemsSource = sortOrder;
            // Same text match as above, so "Ascending" and "Descending" must equal the names in
            // sortOrder.
            SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(SortCriteria.IsAscending ? "Ascending" : "Descending");

            BindingContext = this;
        }

        public async void CompanyLabel_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            // Companies are looked up per job, so a valid job number must be present before
            // anything is fetched.
            if (!CJob.IsValidJobNumber(SortCriteria.Job))
            {
                await DisplayAlert(Settings.GenericErrorTitle, "You must select a job from the list page before we can find a list of Companies", CPopup.GenericCancel);
                return;
            }

            Busy.IsPageBusy = true;
            ShowLoadingIndicator();
            Busy.IsUserInModal = true;

            List<CGenericSelectionObject> CompanyGenericOptions = new List<CGenericSelectionObject>();
            // ObjectID 0 marks the clear entry; the selection callback below treats any ID that is
            // not positive as "clear".
            CompanyGenericOptions.Add(new CGenericSelectionObject() { Name = "-- Clear Selection --", Description = "", ObjectID = 0 });

            // Awaited before reading storage so the list below is built after the fetch completes.
            await CCompany.GetFromAPI(SortCriteria.Job);

            foreach (CCompany item in CCompany.GetFromStorage(SortCriteria.Job))
            {
                CompanyGenericOptions.Add(new CGenericSelectionObject() { Name = item.CompanyName, Description = "", ObjectID = item.CompanyID });
            }

            CompanyGenericOptions = CompanyGenericOptions.OrderBy(t => t.Name).ToList();

            // PushModalAsync finishes once the page is shown, not when a company is picked, so the
            // indicator hides while the selection page is still open.
            await Navigation.PushModalAsync(new GenericSelectionPage(CompanyGenericOptions, true, "Select Company", async () =>
            {
                await Navigation.PopModalAsync(false);
            }, async item =>
            {
                var t = (CGenericSelectionObject)item;

                if (t != null)
                {
                    CCompany Temp = new CCompany() { CompanyID = t.ObjectID, CompanyName = t.Name };

                    // For example, picking the clear entry gives CompanyID 0, which replaces the
                    // filter with an empty CCompany.
                    if (Temp.CompanyID > 0)
                    {
                        SortCriteria.Company = Temp;
                    }
                    else //Clear out
                    {
                        SortCriteria.Company = new CCompany();
                    }
                }
            }));

            HideLoadingIndicator();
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

        private async void BackButton_Clicked(object sender, System.EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            // Closes without calling onSelected.
            await Navigation.PopModalAsync(false);
            Busy.IsPageBusy = false;
        }
        private async void ApplyButton_Clicked(object sender, System.EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            // Hands over the same SortCriteria instance the page was given.
            onSelected?.Invoke(SortCriteria);

            await Navigation.PopModalAsync(false);
            Busy.IsPageBusy = false;
        }
    }
}
