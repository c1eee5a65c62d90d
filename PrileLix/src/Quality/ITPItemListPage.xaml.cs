/*
 * Lists the ITP items of the selected job. It reads them from local storage and fetches them again
 * from the API when a refresh is forced, the list is empty, or the data is more than 12 hours old.
 * For each item it builds a text summary of its inspection codes, and the search bar filters the
 * list. Busy.IsPageBusy keeps setup, search filtering and the job picker from overlapping.
 * Selecting an item that has a form template opens a form on a copy of that template. On
 * appearing, a page with no valid job sends the user to the job picker or to synchronization.
 */
using PrileLix.DependencyServices;
using PrileLix.Forms;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Quality
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ITPItemListPage : ContentPage
    {
        public ICommand RefreshCommand { get; set; }
        public List<CITPItem> ITPItems { get; set; } = new List<CITPItem>();
        public CBusy Busy { get; set; } = new CBusy();

        public ITPItemListPage()
        {
            InitializeComponent();

            // The refresh button runs through this command, which always forces an API fetch.
            RefreshCommand = new Command(async () =>
            {
                await SetupPage(true);
            });

            // A constructor cannot await, so the setup task is discarded and loading finishes
            // after construction.
            _ = SetupPage();

            this.BindingContext = this;
        }

        private async Task SetupPage(bool ForceRefresh = false)
        {
            // Calls that arrive while the page is busy are dropped, not queued.
            if (Busy.IsPageBusy == true)
                return;

            Busy.IsPageBusy = true;

            // Clearing the text can raise TextChanged; the busy flag was set just before, so that
            // handler ignores it.
            ITPItemSearchBar.Text = "";

            // The button text is replaced only when it is empty or still the default job, so a job
            // picked in the picker is kept.
            if (string.IsNullOrEmpty(JobNumberNavButton.Text) || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
            {
                JobNumberNavButton.Text = Settings.GetSelectedJobNumber().Length > 0 ? Settings.GetSelectedJobNumber() : CJob.GetDefaultJob().JobNumber;
            }

            if (CJob.IsValidJobNumber(JobNumberNavButton.Text) == false)
            {
                // The busy flag must be cleared before returning here, or the page would stay
                // locked.
                Busy.IsPageBusy = false;
                return;
            }

            ITPItems = CITPItem.GetFromStorage(JobNumberNavButton.Text);
            // Freshness is judged from the first item only. For an empty list the date falls back
            // to now, but a count of zero forces a fetch anyway. Example: a fetch 13 hours ago is
            // earlier than now minus 12 hours, so the list is fetched again.
            var LastFetchDate = ITPItems.FirstOrDefault()?.LastAPIFetchDate ?? DateTime.Now;
            if (ForceRefresh == true || ITPItems.Count == 0 || LastFetchDate < DateTime.Now.AddHours(-12))
            {
                // The fetch has a 10-second timeout, and the page then reads the list back from
                // storage instead of using a returned value.
                await CITPItem.GetFromAPI(JobNumberNavButton.Text, TimeSpan.FromSeconds(10));
                ITPItems = CITPItem.GetFromStorage(JobNumberNavButton.Text);
            }

            // Each item gets text such as "Contractor X, Owner Y". Roles whose code is NONE are
            // skipped, so an item with all NONE gets an empty string.
            foreach (var Item in ITPItems)
            {
                var Codes = new List<string>();
                if (Item.InspectionCodeContractor != CITPItem.eInspectionCode.NONE) Codes.Add("Contractor " + CITPItem.GetInspectionCodeAcronym(Item.InspectionCodeContractor));
                if (Item.InspectionCodeSubcontractor != CITPItem.eInspectionCode.NONE) Codes.Add("Subcontractor " + CITPItem.GetInspectionCodeAcronym(Item.InspectionCodeSubcontractor));
                if (Item.InspectionCodeConsultant != CITPItem.eInspectionCode.NONE) Codes.Add("Consultant " + CITPItem.GetInspectionCodeAcronym(Item.InspectionCodeConsultant));
                if (Item.InspectionCodeInspectionAgency != CITPItem.eInspectionCode.NONE) Codes.Add("Agency " + CITPItem.GetInspectionCodeAcronym(Item.InspectionCodeInspectionAgency));
                if (Item.InspectionCodeOwner != CITPItem.eInspectionCode.NONE) Codes.Add("Owner " + CITPItem.GetInspectionCodeAcronym(Item.InspectionCodeOwner));
                Item.InspectionCodeText = string.Join(", ", Codes);
            }

            FilterListView();

            // The busy flag is cleared before any alert is awaited, so the page responds while a
            // dialog is open.
            Busy.IsPageBusy = false;

            // For an empty list, the message is chosen in this order: no internet, then failed
            // authentication, then a plain note that no items are stored.
            if (ITPItems.Count == 0)
            {
                if (CDevice.IsDeviceConnectedToInternet() == false)
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                }
                else if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                }
                else
                {
                    await DisplayAlert("Where are my ITP Items?", "We don't have any ITP items for Job #" + JobNumberNavButton.Text + " stored on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection.", CPopup.GenericCancel);
                }
            }
        }

        private void FilterListView()
        {
            // A whitespace-only query shows every item. Otherwise each item's SearchText must
            // contain the lowercased query.
            if (string.IsNullOrWhiteSpace(ITPItemSearchBar.Text) == false)
            {
                ITPItemListView.ItemsSource = ITPItems.FindAll(t => t.SearchText.Contains(ITPItemSearchBar.Text.ToLower()));
            }
            else
            {
                ITPItemListView.ItemsSource = ITPItems;
            }
        }

        private void ITPItemSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes made during setup are ignored here; setup filters the list itself when
            // it finishes.
            if (Busy.IsPageBusy == true)
                return;

            FilterListView();
        }

        private void RefreshListButton_Clicked(object sender, EventArgs e)
        {
            RefreshCommand.Execute(null);
        }

        // An item whose verification document is a form template starts a new form from that template.
        private async void ITPItemListView_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            CITPItem SelectedITPItem = (CITPItem)((CollectionView)sender).SelectedItem;
            // IsItemSelected stops a second tap while navigation is in progress, and clearing
            // SelectedItem lets the same item be chosen again.
            if (SelectedITPItem == null || Busy.IsItemSelected == true)
                return;

            Busy.IsItemSelected = true;
            ((CollectionView)sender).SelectedItem = null;

            if (SelectedITPItem.ITPItemHasFormTemplate)
            {
                // The template is the active stored template whose ParentTemplateID equals the
                // item's VerificationDocumentID. The JSON round trip hands FormPage a separate
                // copy instead of the stored instance.
                CFormTemplate Template = CFormTemplate.GetFromStorage(new CFormTemplateSearchCriteria { ActiveOnly = true }).Find(o => o.ParentTemplateID == SelectedITPItem.VerificationDocumentID);
                await Navigation.PushAsync(new FormPage(JsonConvert.DeserializeObject<CFormTemplate>(JsonConvert.SerializeObject(Template)), null), true);
            }

            Busy.IsItemSelected = false;
        }

        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy == true)
                return;

            Busy.IsPageBusy = true;

            // PushModalAsync returns once the picker is shown, so the busy flag is cleared right
            // away, not when a job is picked. Cancelling pops the modal; picking a job stores it
            // and reruns setup.
            await Navigation.PushModalAsync(new JobListPage(true, false, new Action(async () =>
            {
                await Navigation.PopModalAsync(false);
            }), new Action<Object>(async (item) =>
            {
                var Job = (CJob)item;
                if (Job != null)
                {
                    Settings.SetSelectedJobNumber(Job.JobNumber);
                    JobNumberNavButton.Text = Job.JobNumber;
                    await SetupPage();
                }
            })));

            Busy.IsPageBusy = false;
        }

        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            // With no valid job, the job picker opens if any jobs are stored. Otherwise the user
            // is told to synchronize and taken to the sync page. The click handler does not use
            // its arguments, so nulls are passed.
            if (CJob.IsValidJobNumber(JobNumberNavButton.Text) == false)
            {
                if (CJob.GetJobListFromStorage(false).Count > 0)
                {
                    JobNumberNavButton_Clicked(null, null);
                }
                else
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please use the synchronize page first.", CPopup.GenericCancel);
                    await Navigation.PushAsync(new Synchronize.SynchronizePage(false));
                }
            }
        }
    }
}
