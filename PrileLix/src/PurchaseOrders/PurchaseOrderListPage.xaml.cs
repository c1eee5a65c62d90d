using PrileLix.Model;
using PrileLix.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Utility.Authentication;
using PrileLix.DependencyServices;
using System.Collections.ObjectModel;

namespace PrileLix.PurchaseOrders
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurchaseOrderListPage : ContentPage
    {
        // Properties.
        public ICommand RefreshCommand { get; set; }
        public ICommand SortIconTappedCommand { get; set; }
        /// <summary>
        /// Holds every PO from the last fetch; search, sort, job and company filters all start from
        /// it.
        /// </summary>
        public List<CPurchaseOrder> PurchaseOrderList = new List<CPurchaseOrder>();
        /// <summary>
        /// Replaced by a new collection on every SortFilterListView call, never edited in place, so
        /// any reference held across a call points at a stale list.
        /// </summary>
        public ObservableCollection<CPurchaseOrder> FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>();
        /// <summary>
        /// Date created is the sort applied before the user opens the sort page.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria() { SortingType = CSortingCriteria.eSortingType.DateCreated};
        /// <summary>
        /// IsItemSelected guards opening and deleting a single PO; IsPageBusy guards page-wide
        /// actions. The two are independent, so a row action and a page action can overlap.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        // Constructor.
        public PurchaseOrderListPage()
        {
            // Required.
            InitializeComponent();

            // Wire bindings.
            SortIconTappedCommand = new Command(() => HandleSortIconTap());
            RefreshCommand = new Command(async () =>
            {
                // The refresh command runs SetupPage without consulting Busy, and ignores any
                // command parameter.
                await SetupPage();
            });

            // Run setup functions.
            SetupPage();

            // Wire context.
            this.BindingContext = this;
        }

        //--------
        // Events
        //--------

        // ListView object (PO card) clicked event.
        async void PurchaseOrdersListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Exit out if page is busy.
            if (Busy.IsItemSelected) return;
            // Set before any await so a second tap during navigation exits at the guard instead of
            // pushing another edit page.
            Busy.IsItemSelected = true;

            // Run the loading indicator.
            ShowLoadingIndicator();

            // Temporary item.
            ListView SenderAsListView = (ListView)sender;
            // Clearing SelectedItem later in this handler raises ItemSelected again; that call
            // either stops at the busy guard or arrives here with a null item.
            CPurchaseOrder SelectedPurchaseOrder = (CPurchaseOrder)SenderAsListView.SelectedItem;

            // Exit out if null object.
            if (SelectedPurchaseOrder == null)
            {
                // Both the indicator and the flag are reset before the early return, otherwise
                // every later tap would stop at the busy guard.
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }

            // Bring up the edit page.
            await Navigation.PushAsync(new PurchaseOrderEditPage(SelectedPurchaseOrder,
            delegate
            {
                // On go back.
                Navigation.PopAsync(false);
            },
            delegate (object item)
            {    
                // Cast.
                var PurchaseOrder = (CPurchaseOrder)item;
                
                // Update.
                if (PurchaseOrder != null)
                {
                    // Is this a new PO?
                    bool _IsNewPurchaseOrder = false;

                    // Trigger the properties in case they were changed in edit page.
                    SelectedPurchaseOrder.TriggerAllPropertiesChanged();

                    // Did the POs commitment ID changed. That means its an inserted PO.
                    if (SelectedPurchaseOrder.CommitmentNumber != PurchaseOrder.CommitmentNumber)
                    {
                        // Add to collection.
                        PurchaseOrderList.Insert(0, PurchaseOrder);
                        // Flag.
                        _IsNewPurchaseOrder = true;
                    }

                    // If marked for deletion, remove from PO list.
                    if (PurchaseOrder.IsDeleted)
                    {
                        // Remove from collection.
                        PurchaseOrderList.Remove(PurchaseOrder);
                    }

                    // Sort and filter the list.
                    SortFilterListView();

                    // If this is new, see if we need to scroll to it.       
                    if (_IsNewPurchaseOrder && FilteredPurchaseOrderList.Where(t => t.CommitmentNumber == PurchaseOrder.CommitmentNumber).Count() > 0)
                    {
                        // Scroll to selected PO.
                        PurchaseOrdersListView.ScrollTo(PurchaseOrder, ScrollToPosition.Center, false);
                    }
                }
            }));

            // Remove Selected graphic if not busy.
            SenderAsListView.SelectedItem = null;
            // Remove all selected color from list displayed.
            foreach (CPurchaseOrder PO in FilteredPurchaseOrderList)
            {
                // PushAsync completes once the edit page is shown, not when it closes, so this
                // reset runs while the edit page is open and the orange mark shows on the card the
                // user comes back to.
                if (PO.CollectionViewBackgroundColor != "White")
                {
                    PO.CollectionViewBackgroundColor = "White";
                    PO.TriggerAllPropertiesChanged();
                }
            }
            // Mark the one selected.
            SelectedPurchaseOrder.CollectionViewBackgroundColor = "Orange"; 
            // Change notification is raised after setting the color so the bound card redraws with
            // it.
            SelectedPurchaseOrder.TriggerAllPropertiesChanged();  

            // End.
            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }

        // New Purchase Order button clicked event.
        async void NewPurchaseOrderButton_Clicked(object sender, EventArgs e)
        {
            // Exit out if page is busy.
            if (Busy.IsPageBusy) return;
            // The job lookup below needs a stored job whose JobNumber equals the button text;
            // First throws when none matches.
            Busy.IsPageBusy = true;

            // Find current job.
            CJob CurrentJob = CJob.GetJobListFromStorage(true).Where(t => t.JobNumber == JobNumberNavButton.Text).First();

            // Move to edit page.
            await Navigation.PushAsync(new PurchaseOrderEditPage(CurrentJob,
            delegate
            {
                // On go back.
                Navigation.PopAsync(false);
            },
            delegate (object item)
            {
                // Cast item to PurchaseOrder.
                var PurchaseOrder = (CPurchaseOrder)item;

                // Insert new PO.
                if (PurchaseOrder != null)
                {
                    // Set background color.
                    PurchaseOrder.CollectionViewBackgroundColor = "Orange";

                    // Add to collection list.
                    PurchaseOrderList.Insert(0, PurchaseOrder);

                    // Sort and filter the list view.
                    SortFilterListView();

                    // Scroll to selected PO.     
                    if (FilteredPurchaseOrderList.Where(t => t.CommitmentNumber == PurchaseOrder.CommitmentNumber).Count() > 0)
                    {
                        // Scroll to selected PO.
                        PurchaseOrdersListView.ScrollTo(PurchaseOrder, ScrollToPosition.Center, false);
                    }
                }
            }));

            // Let the background color be white on the rest of the list view items after PO is inserted.
            foreach (CPurchaseOrder PO in FilteredPurchaseOrderList)
            {
                // Runs right after the edit page is pushed; the new PO is marked orange later in
                // the save callback, so on return only it stands out.
                if (PO.CollectionViewBackgroundColor != "White")
                {
                    PO.CollectionViewBackgroundColor = "White";
                    PO.TriggerAllPropertiesChanged();
                }
            }

            // Get out.
            Busy.IsPageBusy = false;
        }

        // Delete menu item clicked.
        async void DeleteMenuItem_Clicked(object sender, EventArgs e)
        {
            // Exit if busy.
            if (Busy.IsItemSelected) return;
            // Shares the item flag with selection so a delete cannot start while a PO is being
            // opened, and vice versa.
            Busy.IsItemSelected = true;

            // Check if user really wants to delete this PO.
            if (!(await DisplayAlert(CPopup.GenericDialogTitle, "Do you really want to delete this purchase order?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel)))
            {
                // Get out.
                Busy.IsItemSelected = false;
                // Flag is released on cancel so the next row action is not blocked.
                return;
            }

            // Cast sender to MenuItem.
            var Menu = (MenuItem)sender;
            // The menu item's CommandParameter must be bound to the row's CPurchaseOrder for this
            // cast to succeed.
            CPurchaseOrder SelectedPurchaseOrder = (CPurchaseOrder)Menu.CommandParameter;

            // Mark the PO.
            SelectedPurchaseOrder.IsDeleted = true;

            // Clear list.
            PurchaseOrdersListView.ItemsSource = new ObservableCollection<CPurchaseOrder>();

            // Show loading.
            ShowLoadingIndicator();

            // Upload.
            HttpResponseMessage _Response = await SelectedPurchaseOrder.UploadPurchaseOrder();
            // Deletion is sent as an upload of the PO carrying IsDeleted; only on success is the
            // local copy removed and the view rebuilt.
            if (_Response.IsSuccessStatusCode)
            {
                // Remove from collection.
                PurchaseOrderList.Remove(SelectedPurchaseOrder);

                // Sort and filter the list view.
                SortFilterListView();
            }
            else
            {
                // Determine error messaging to show based on status code received in response.
                string _ResponseContent = "";
                // These statuses get a fixed connection message; any other failure shows the raw
                // response body to the user.
                switch (_Response.StatusCode)
                {
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.BadGateway:
                    case HttpStatusCode.ServiceUnavailable:
                    case HttpStatusCode.GatewayTimeout:
                    {
                        _ResponseContent = "Reason: Poor cellular connection with Velromex API.";
                        break;
                    }
                    default:
                    {
                        _ResponseContent = await _Response.Content.ReadAsStringAsync();
                        break;
                    }
                }
                await DisplayAlert(CPopup.GenericErrorTitle, "Something went wrong while trying to delete this purchase order. Please contact I.T Helpdesk. " + _ResponseContent, CPopup.GenericCancel);
            }

            // End.
            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }

        //---------
        // Methods
        //---------
 
        // Setup page.
        public async Task SetupPage()
        {
            // Busy.
            Busy.IsPageBusy = true;

            // Remove previous PO cards.
            PurchaseOrdersListView.ItemsSource = new List<CPurchaseOrder>();

            // Search criteria.
            CPurchaseOrderSearchCriteria Criteria = new CPurchaseOrderSearchCriteria();
            Criteria.GetPhotosFromApi = true;
            Criteria.FilterDeleted = true;

            // Get PO list.
            PurchaseOrderList = await CPurchaseOrder.GetPurchaseOrderList(Criteria);

            // Sort and filter the list.
            SortFilterListView();

            // Get out.
            Busy.IsPageBusy = false;

            // Handle if query returned empty list.
            if (PurchaseOrderList.Count == 0)
            {
                // Device is not connected to the internet. Prompt no internet connection error.
                if (!CDevice.IsDeviceConnectedToInternet())
                {
                    // Prompt error.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The empty-list checks run in order: connectivity, then authentication,
                        // then job; the first that applies picks the message. Alerts are queued on
                        // the main thread, so SetupPage returns without waiting for them.
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                    });
                }
                else if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
                {
                    // User was not authenticated. Prompt error to re-login.
                    
                    // Prompt error.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                    });
                }
                else if (JobNumberNavButton.Text != CJob.GetDefaultJob().JobNumber)
                {
                    // Prompt error.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        // A specific job is selected, so the fetch was limited to that job.
                        await DisplayAlert("Where are my PO's?", "The job you selected doesn't have any purchase orders.", CPopup.GenericCancel);
                    });
                }
                else
                {
                    // Prompt error.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The default job means no job limit, so an empty result means the user
                        // has no recent POs at all.
                        await DisplayAlert("Where are my PO's?", "You don't have any recent purchase orders.", CPopup.GenericCancel);
                    });
                }
            }
        }

        // Refresh list button clicked event.
        private void RefreshListButton_Clicked(object sender, EventArgs e)
        {
            // Execute the command.
            RefreshCommand.Execute(Busy.IsPageBusy);
        }
       
        // Helper method to show indicator.
        public void ShowLoadingIndicator()
        {
            // Visibility and animation are toggled together so a hidden indicator never keeps
            // spinning.
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        // Helper method to hide indicator.
        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }

        // Sorting icon clicked event.
        public async void HandleSortIconTap()
        {
            // Exit out if page is busy.
            if (Busy.IsPageBusy) return;
            // Released as soon as the modal is shown, since PushModalAsync does not wait for it to
            // close; the apply callback runs later on its own.
            Busy.IsPageBusy = true;

            // Send job name to sort criteria.
            SortingCriteria.Job = JobNumberNavButton.Text;

            // Modal.
            await Navigation.PushModalAsync(new PurchaseOrderListSortPage(SortingCriteria,
            delegate 
            {
                // On close.
                Navigation.PopModalAsync(false);
            },
            delegate (object item) 
            {       
                // Cast to sort criteria.
                CSortingCriteria Criteria = (CSortingCriteria)item;
                
                // Update criteria.
                if (Criteria != null)
                {
                    // Save the new criteria.
                    SortingCriteria = Criteria;
                    // Sort and filter the list.
                    SortFilterListView();
                }
            }));

            // Get out.
            Busy.IsPageBusy = false;
        }

        //
        // On search text changed.
        //
        private void PurchaseOrderSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Exit if busy.
            if (Busy.IsPageBusy)
                return;

            // On every letter typed, sort and filter the content of the listview.
            SortFilterListView();
        }

        //
        // List view sort and search logic
        //
        void SortFilterListView()
        {
            // Filter PO list.
            if (PurchaseOrderSearchBar.Text != null && PurchaseOrderSearchBar.Text.Length > 0)
            {
                // Make sure to ignore case when finding search term.
                FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(PurchaseOrderList.Where(o => o.SearchText.ToLower().Contains(PurchaseOrderSearchBar.Text.ToLower())));
            }
            else
            {
                // A copy even with no search text, so later steps never reorder PurchaseOrderList
                // itself.
                FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(PurchaseOrderList);
            }
          
            // Sort PO list by ID.
            if (SortingCriteria.SortingType == CSortingCriteria.eSortingType.DatabaseID)
            {
                // Sort types are exclusive; a type matching none of the three keeps the order of
                // PurchaseOrderList.
                if (SortingCriteria.IsAscending)
                {
                    // OrderBy is stable, so POs with equal keys keep their relative order from
                    // PurchaseOrderList.
                    FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.OrderBy(t => t.CommitmentID).ToList());
                }
                else
                {
                    FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.OrderByDescending(t => t.CommitmentID).ToList());
                }
            }

            // Sort PO list by date.
            if (SortingCriteria.SortingType == CSortingCriteria.eSortingType.DateCreated)
            {
                if (SortingCriteria.IsAscending)
                {
                    FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.OrderBy(o => o.CommitmentDate).ToList());
                }
                else
                {
                    FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.OrderByDescending(o => o.CommitmentDate).ToList());
                }
            }

            // Sort PO list by title of PO (description).
            if (SortingCriteria.SortingType == CSortingCriteria.eSortingType.Description)
            {
                if (SortingCriteria.IsAscending)
                {
                    // Uses the default string comparer; POs with a null Description sort first
                    // ascending and last descending.
                    FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.OrderBy(o => o.Description).ToList());
                }
                else
                {
                    FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.OrderByDescending(o => o.Description).ToList());
                }
            }
            
            // Filtered IDs.
            List<string> FilteredIDs = new List<string>();

            // Find Purchase Orders that does not match our selected job number and add to filtered IDs list.
            if (Settings.GetSelectedJobNumber() != CJob.GetDefaultJob().JobNumber)
            {
                // The default job means all jobs and skips this filter. Example: with "1234"
                // selected, every PO whose Job is not "1234" is excluded. Uses the saved setting,
                // which the job picker and OnAppearing keep equal to the button text.
                FilteredIDs.AddRange(FilteredPurchaseOrderList.Where(t => t.Job != Settings.GetSelectedJobNumber()).Select(t => t.CommitmentNumber).ToList());
            }

            // Filter company.
            bool _CompanyFilter = false;
            // A CompanyID above zero means a company was chosen on the sort page.
            if (SortingCriteria.Company.CompanyID > 0)
            {
                // Vendor match ignores case and surrounding spaces, e.g. "Acme Co " matches "acme
                // co".
                FilteredIDs.AddRange(FilteredPurchaseOrderList.Where(t => t.VendorName.Trim().ToLower() != SortingCriteria.Company.CompanyName.Trim().ToLower()).Select(t => t.CommitmentNumber).ToList());
                // Only the company filter marks the icon; a job selection or search text leaves it
                // dark gray.
                _CompanyFilter = true;
            }

            // Final list filter for display.
            FilteredPurchaseOrderList = new ObservableCollection<CPurchaseOrder>(FilteredPurchaseOrderList.Where(t => FilteredIDs.Exists(x => x == t.CommitmentNumber) == false).ToList());

            // Display filtered list to UI.
            PurchaseOrdersListView.ItemsSource = FilteredPurchaseOrderList;

            // If our filter is active, change color of sort icon to orange. If not, return to dark gray.
            if (_CompanyFilter)
            {
                SortIcon.TextColor = Color.Orange;
            }
            else
            {
                SortIcon.TextColor = Color.DarkGray;
            }
        }

        // Job button clicked.
        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            // Exit out if page is too busy to press this button.
            if (Busy.IsPageBusy) return;
            // Released once the job picker is shown; the selection callback runs SetupPage, which
            // sets IsPageBusy itself.
            Busy.IsPageBusy = true;

            //
            // Get job information after modal is popped.
            //
            await Navigation.PushModalAsync(new View.JobListPage(true, true,
                delegate {
                    // On close.
                    Navigation.PopModalAsync(false);

                }, async delegate (object item) {
                    // On done.

                    // Cast to job.
                    var SelectedJob = (CJob)item;

                    // Cached the job number for next time user opens PO list.
                    if (SelectedJob != null)
                    {
                        // Save selected job's JobNumber to Settings.
                        Settings.SetSelectedJobNumber(SelectedJob.JobNumber);

                        // Update context / job object.
                        JobNumberNavButton.Text = SelectedJob.JobNumber;

                        // Reset company.
                        SortingCriteria.Company = new Contacts.CCompany();

                        // iOS-specific performance concern with a very large list.
                        if (Device.RuntimePlatform == "iOS")
                        {
                            // Rerun the loading indicator.
                            ShowLoadingIndicator();
                        }

                        // Re-run page setup.  
                        await SetupPage();

                        // iOS-specific performance concern with a very large list.
                        if (Device.RuntimePlatform == "iOS")
                        {
                            // Hide loading indicator.
                            HideLoadingIndicator();
                        }
                    }
                    
                }));

            // Get out.
            Busy.IsPageBusy = false;
        }

        // Page did show.
        protected override async void OnAppearing()
        {
            // Allow on-appearing logic to execute.
            CDevice.IsOnAppearingAllowedToExecute = true;
                       
            // Update the job button when navigated from edit page.
            JobNumberNavButton.Text = Settings.GetSelectedJobNumber();
        }
    }
}
