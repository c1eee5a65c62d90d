/*
 * Shows the contacts for the selected job number, or runs a name search when no valid job number
 * is set. Search bar edits are debounced by 500 ms. Each run of PerformSearch takes a new version
 * number, so results from an older API call are dropped. IsPageBusy blocks repeat taps. The job
 * button leaves it set until OnAppearing clears it after returning from the job list. The list
 * view's refreshing state serves as the loading indicator.
 */
namespace PrileLix.Contacts
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using PrileLix.Model;
    using PrileLix.Utility;
    using PrileLix.View;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactListPage
    {
        /// <summary>
        /// Re-entry guard for tap handlers; cleared by DialPhone_Tapped, Email_Tapped and
        /// OnAppearing.
        /// </summary>
        public bool IsPageBusy = false;
        public List<CContact> ContactList = new List<CContact>();
        public List<CContact> FilteredContactList = new List<CContact>();

        public ICommand EmailIconTappedCommand { get; set; }
        /// <summary>
        /// Debounce token; each keystroke swaps in a fresh source and cancels the previous one, so
        /// only the last pending delay can complete.
        /// </summary>
        private CancellationTokenSource throttleCts = new CancellationTokenSource();
        /// <summary>
        /// Incremented at the start of each PerformSearch; a search whose captured id no longer
        /// matches after its await has been superseded.
        /// </summary>
        private int searchVersion = 0;

        public ContactListPage()
        {
            this.InitializeComponent();

            this.BindingContext = this;

            this.JobNumberNavButton.Text = Settings.GetSelectedJobNumber();

            // Command<CContact> passes the command parameter to HandleEmailIconTapped typed as a
            // CContact.
            this.EmailIconTappedCommand = new Command<CContact>(this.HandleEmailIconTapped);
        }

        /// <summary>
        /// Opens a compose screen addressed to the contact's Email with empty subject and body;
        /// unlike Email_Tapped it neither checks nor sets IsPageBusy.
        /// </summary>
        public async void HandleEmailIconTapped(CContact ParentContact)
        {
            try
            {
                await Email.ComposeAsync(new EmailMessage
                {
                    To = new List<string> { ParentContact.Email },
                    Subject = "",
                    Body = "",
                });
            }
            catch (Exception err)
            {
                await this.DisplayAlert(CPopup.GenericErrorTitle, CPopup.OpenMailAppErrorMessage, CPopup.GenericCancel);
            }
        }
        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            if (this.IsPageBusy)
                return;

            this.IsPageBusy = true;

            // Empties the visible list before opening the job picker; IsPageBusy stays true until
            // OnAppearing runs again.
            this.ContactListView.ItemsSource = new List<CContact>();

            ShowLoadingIndicator();

            await Navigation.PushModalAsync(new JobListPage(false, true));
        }

        public void ShowLoadingIndicator()
        {
            this.ContactListView.IsRefreshing = true;
        }

        public void HideLoadingIndicator()
        {
            this.ContactListView.IsRefreshing = false;
        }

        private void DialPhone_Tapped(object sender, EventArgs e)
        {
            if (this.IsPageBusy)
                return;

            this.IsPageBusy = true;

            // Sender is the tapped Label; for example "555 0100 ext 42" is dialed as "555 0100".
            string PhoneNumber = ((Label)sender).Text;
            string PhoneNumberToDial = "";

            // If the label text contains " ext ", 
            if (PhoneNumber.Contains(" ext "))
            {
                // Then only take the substring of the characters preceeding the " ext " string.
                PhoneNumberToDial = PhoneNumber.Substring(0, PhoneNumber.IndexOf(" ext "));
            }
            else
            {
                // Otherwise, use the whole phone number.
                PhoneNumberToDial = PhoneNumber;
            }

            try
            {
                PhoneDialer.Open(PhoneNumberToDial);
            }
            catch (Exception err)
            {
                // DisplayAlert is not awaited, so IsPageBusy is released below while the alert may
                // still be showing.
                this.DisplayAlert(CPopup.GenericErrorTitle, "Failed to open your phone's dialer app.", CPopup.GenericCancel);
            }

            this.IsPageBusy = false;
        }

        private void ContactSearchBar_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {

            // Interlocked.Exchange stores the new source and returns the old one, which is
            // cancelled so its pending Delay ends as canceled.
            Interlocked.Exchange(ref this.throttleCts, new CancellationTokenSource()).Cancel();

            // The continuation runs only if the 500 ms delay completes uncancelled, and runs on
            // the UI synchronization context so PerformSearch can touch controls. For example,
            // typing "sm" then "smi" within 500 ms searches only "smi".
            Task.Delay(TimeSpan.FromMilliseconds(500), this.throttleCts.Token)
                .ContinueWith(t => PerformSearch(e.NewTextValue),
                              CancellationToken.None,
                              TaskContinuationOptions.OnlyOnRanToCompletion,
                              TaskScheduler.FromCurrentSynchronizationContext());
        }
        private async void PerformSearch(string FilterString)
        {
            int searchId = ++this.searchVersion;
            ShowLoadingIndicator();

            // When offline, the previous list stays displayed and only an alert is shown.
            if (!CDevice.IsDeviceConnectedToInternet())
            {
                this.HideLoadingIndicator();
                await this.DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                return;
            }

            this.ContactList = new List<CContact>();

            // Shows an empty list while the query runs.
            this.ContactListView.ItemsSource = this.ContactList;

            // A valid job number queries that job's contacts with any filter, a null filter
            // becoming "". Otherwise a general search needs at least two characters, and shorter
            // filters leave the list empty.
            if (CJob.IsValidJobNumber(this.JobNumberNavButton.Text))
            {
                List<CContact> Contacts = await CContact.QueryApiForJobContacts(this.JobNumberNavButton.Text, FilterString ?? "");
                // A superseded search returns without hiding the indicator, leaving that to the
                // newer search.
                if (searchId != this.searchVersion)
                    return;

                this.ContactList = Contacts;
            }
            else
            {
                if (FilterString != null && FilterString.Length >= 2)
                {
                    List<CContact> Contacts = await CContact.QueryApiForContacts(FilterString, "");
                    if (searchId != this.searchVersion)
                        return;
                    this.ContactList = Contacts;
                }
            }

            this.HideLoadingIndicator();

            this.ContactListView.ItemsSource = this.ContactList;
        }

        async void Email_Tapped(object sender, EventArgs e)
        {
            if (this.IsPageBusy)
                return;

            this.IsPageBusy = true;

            Label EmailLabel = (Label)sender;

            try
            {
                await Email.ComposeAsync(new EmailMessage
                {
                    To = new List<string> { EmailLabel.Text },
                    Subject = "",
                    Body = "",
                });
            }
            catch (FeatureNotSupportedException err)
            {
                await this.DisplayAlert(CPopup.GenericErrorTitle, CPopup.OpenMailAppErrorMessage, CPopup.GenericCancel);
                // Email is not supported on this device
            }
            catch (Exception err)
            {
                await this.DisplayAlert(CPopup.GenericErrorTitle, CPopup.OpenMailAppErrorMessage, CPopup.GenericCancel);
                // Some other exception occurred
            }

            this.IsPageBusy = false;
        }

        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            this.JobNumberNavButton.Text = Settings.GetSelectedJobNumber();

            // Runs the search at once with an empty filter rather than through the debounce.
            // PerformSearch is not awaited, so IsPageBusy is cleared right after the search
            // starts.
            PerformSearch("");

            this.IsPageBusy = false;
        }

        protected override bool OnBackButtonPressed()
        {
            // Pops the page itself and returns true so the default back handling does not also
            // run.
            this.Navigation.PopAsync();
            return true;
        }
    }
}
