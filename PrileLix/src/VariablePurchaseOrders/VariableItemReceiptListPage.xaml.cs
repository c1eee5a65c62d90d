/*
 * Shows the variable item receipts of the job stored in Settings as a list that can be searched,
 * sorted and filtered, and opens a receipt for editing when it is tapped. SetupPage loads the
 * whole list for the job into VariableItemReceipts. SortFilterListView rebuilds
 * FilteredVariableItemReceipts from that list after every load, search change or new sort
 * criteria, and binds the result to the list view. The Busy flags stop taps from starting a second
 * navigation while one is pending. ForceRefresh tells OnAppearing whether the list must be
 * reloaded when the page shows again.
 */
using PrileLix.Contacts;
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.VariablePurchaseOrders
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VariableItemReceiptListPage : ContentPage
    {
        public ICommand SortIconTappedCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public List<CVariableItemReceipt> VariableItemReceipts { get; set; } = new List<CVariableItemReceipt>();
        public ObservableCollection<CVariableItemReceipt> FilteredVariableItemReceipts { get; set; } = new ObservableCollection<CVariableItemReceipt>();
        /// <summary>
        /// Starts sorted by document number, which SortFilterListView orders by CommitmentNumber;
        /// the sort page can replace this object later.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria { SortingType = CSortingCriteria.eSortingType.Document_Number };
        public CBusy Busy { get; set; } = new CBusy();
        /// <summary>
        /// Starts true so the first OnAppearing loads the list; SetupPage clears it and the edit
        /// page's second callback sets it again.
        /// </summary>
        public bool ForceRefresh { get; set; } = true;

        public VariableItemReceiptListPage()
        {
            InitializeComponent();
            SortIconTappedCommand = new Command(HandleSortIconTap);
            RefreshCommand = new Command(async () => await SetupPage());
            // Binding to the page itself lets the XAML reach SortIconTappedCommand, RefreshCommand
            // and Busy directly.
            BindingContext = this;
        }
        private async void VariableItemReceiptsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // IsItemSelected stays true until the end of this method, so a second selection event
            // that arrives while this one runs returns here at once.
            if (Busy.IsItemSelected) { return; }
            Busy.IsItemSelected = true;
            ShowLoadingIndicator();

            ListView SenderAsListView = sender as ListView;
            CVariableItemReceipt SelectedVariableItemReceipt = SenderAsListView.SelectedItem as CVariableItemReceipt;

            if (SelectedVariableItemReceipt == null)
            {
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }

            // The second callback only sets ForceRefresh, so the list is reloaded by OnAppearing
            // when this page shows again, not inside the callback.
            await Navigation.PushAsync(new VariableItemReceiptEditPage(SelectedVariableItemReceipt, async () =>
            {
                await Navigation.PopAsync(false);
            }, async (item) =>
            {
                ForceRefresh = true;
            }));

            // Clearing SelectedItem raises ItemSelected again with a null item; that call stops at
            // the IsItemSelected guard because the flag is still set, and the same row can be
            // tapped again later.
            SenderAsListView.SelectedItem = null;

            // Resets every visible row to white and then marks the selected one orange, so only
            // the last opened receipt is highlighted; rows hidden by the current filter keep
            // whatever colour they had.
            foreach (CVariableItemReceipt item in FilteredVariableItemReceipts)
            {
                if (item.CollectionViewBackgroundColor != "White")
                {
                    item.CollectionViewBackgroundColor = "White";
                    item.TriggerAllPropertiesChanged();
                }
            }

            SelectedVariableItemReceipt.CollectionViewBackgroundColor = "Orange";
            SelectedVariableItemReceipt.TriggerAllPropertiesChanged();
            
            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the only navigation is the
            // PopAsync above.
            Navigation.PopAsync();
            return true;
        }
        public async Task SetupPage()
        {
            Busy.IsPageBusy = true;

            JobNumberNavButton.Text = Settings.GetSelectedJobNumber();

            // The default job counts as no job: the list is set to empty and nothing is fetched.
            if (JobNumberNavButton.Text != CJob.GetDefaultJob().JobNumber)
            {
                VariableItemReceipts = await CVariableItemReceipt.GetVariableItemReceiptList(JobNumberNavButton.Text);
            }
            else
            {
                VariableItemReceipts = new List<CVariableItemReceipt>();
            }

            // Runs while IsPageBusy is still true, so search-bar events raised during the load are
            // ignored and this call applies the current search text once the data is in.
            SortFilterListView();
            Busy.IsPageBusy = false;
            ForceRefresh = false;

            // An empty list is explained in a fixed order: no internet first, then a failed login,
            // and only then a job with no receipts; the default job, with the device online and
            // logged in, reaches the last message.
            if (VariableItemReceipts.Count == 0)
            {
                if (!CDevice.IsDeviceConnectedToInternet())
                {
                    // The alerts are posted to the main thread because SetupPage may resume away
                    // from it after the awaits above.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                    });
                }
                else if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, "The selected job doesn't have any variable purchase orders.", CPopup.GenericCancel);
                    });
                }
            }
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
        /// IsPageBusy is cleared once PushModalAsync returns, which is when the sort page has been
        /// shown, not when it closes; the sort page's second callback swaps in the new criteria and
        /// re-sorts.
        /// </summary>
        public async void HandleSortIconTap()
        {
            if(Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            // Passes the current job to the sort page along with the criteria.
            SortingCriteria.Job = JobNumberNavButton.Text;
            await Navigation.PushModalAsync(new VariableItemReceiptListSortPage(SortingCriteria, async () =>
            {
                await Navigation.PopModalAsync(false);
            }, async (item) =>
            {
                CSortingCriteria Criteria = item as CSortingCriteria;
                if (Criteria != null)
                {
                    SortingCriteria = Criteria;
                    SortFilterListView();
                }
            }));

            Busy.IsPageBusy = false;
        }
        private void VariableItemReceiptSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            SortFilterListView();
        }
        /// <summary>
        /// Works in three steps: a case-insensitive substring search over CommitmentNumber,
        /// ReceiptNumber, VendorName and ItemTypeText; a sort by ReceiptID, CommitmentNumber or
        /// Date in the chosen direction; and removal of receipts that fail the company or item-type
        /// filter. For example, the text "ab" keeps a receipt whose CommitmentNumber is "PO-AB12".
        /// </summary>
        private void SortFilterListView()
        {
            if (VariableItemReceiptSearchBar.Text != null && VariableItemReceiptSearchBar.Text.Length > 0)
            {
                string SearchText = VariableItemReceiptSearchBar.Text.ToLower();
                FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(VariableItemReceipts.FindAll(o =>
                { return o.CommitmentNumber.ToLower().Contains(SearchText) ||
                         o.ReceiptNumber.ToLower().Contains(SearchText) ||
                         o.VendorName.ToLower().Contains(SearchText) ||
                         o.ItemTypeText.ToLower().Contains(SearchText); }));
            }
            else
            {
                FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(VariableItemReceipts);
            }

            // A sort type other than these three leaves the rows in the order the search step
            // produced.
            switch (SortingCriteria.SortingType)
            {
                case CSortingCriteria.eSortingType.DatabaseID:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.OrderBy(t => t.ReceiptID).ToList());
                    }
                    else
                    {
                        FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.OrderByDescending(t => t.ReceiptID).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.OrderBy(o => o.CommitmentNumber).ToList());
                    }
                    else
                    {
                        FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.OrderByDescending(o => o.CommitmentNumber).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Date:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.OrderBy(o => o.Date).ToList());
                    }
                    else
                    {
                        FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.OrderByDescending(o => o.Date).ToList());
                    }
                    break;
            }

            // Collects the ReceiptIDs to drop from both filters, so a receipt fails if it misses
            // either one. With company "Acme" and item types {A}, a receipt from Acme of type B is
            // still dropped by the second filter.
            List<int> FilteredIDs = new List<int>();

            bool FiltersApplied = false;

            if (SortingCriteria.Company.CompanyName.Length > 0)
            {
                FilteredIDs.AddRange(FilteredVariableItemReceipts.Where(t => t.VendorName.ToLower() != SortingCriteria.Company.CompanyName.ToLower()).Select(t => t.ReceiptID).ToList());
                FiltersApplied = true;
            }

            if (SortingCriteria.CommitmentItemTypes.Count > 0)
            {
                FilteredIDs.AddRange(FilteredVariableItemReceipts.Where(t => !SortingCriteria.CommitmentItemTypes.Exists(x => x == t.ItemType)).Select(t => t.ReceiptID).ToList());
                FiltersApplied = true;
            }

            // Removal is by ReceiptID, so every row that shares an ID with a rejected receipt is
            // dropped as well; the sorted order carries through because Where keeps the order.
            FilteredVariableItemReceipts = new ObservableCollection<CVariableItemReceipt>(FilteredVariableItemReceipts.Where(t => !FilteredIDs.Exists(x => x == t.ReceiptID)).ToList());
            // The sort icon turns orange whenever a company or item-type filter is active, even
            // when it removes no rows.
            SortIcon.TextColor = (FiltersApplied == true) ? Color.Orange : Color.DarkGray;
            // FilteredVariableItemReceipts is a new collection on every call, so ItemsSource has
            // to be set again each time for the list view to show it.
            VariableItemReceiptsListView.ItemsSource = FilteredVariableItemReceipts;
        }
        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            await Navigation.PushModalAsync(new JobListPage(IsJobToBeReturned: true, IsDefaultJobShown: true, onCancel: async () =>
            {
                await Navigation.PopModalAsync(false);
            }, onSelected: async (item) =>
            {
                CJob Job = item as CJob;
                if (Job != null)
                {
                    // The selected job is saved to Settings before the reload, because SetupPage
                    // and OnAppearing both read the job number from there.
                    Settings.SetSelectedJobNumber(Job.JobNumber);
                    JobNumberNavButton.Text = Job.JobNumber;

                    // Clears the company filter before SetupPage reloads the list for the new job;
                    // the item-type filter and the sort order stay as they are.
                    SortingCriteria.Company = new CCompany();
                    await SetupPage();
                }
            }));

            Busy.IsPageBusy = false;
        }
        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;
            // Reads the job from Settings on every appearance so the button shows the current
            // selection even when no reload follows.
            JobNumberNavButton.Text = Settings.GetSelectedJobNumber();
            // Reloads only when ForceRefresh is set, which happens on the first appearance or
            // after the edit page's second callback.
            if (ForceRefresh)
            {
                await SetupPage();
            }
        }
    }
}
