/*
 * Lets the user search for a contact and pick one, reporting the choice through MessagingCenter
 * under "ContactSelected". Typing is debounced by 500 ms before PerformSearch queries the API,
 * scoped to a job when JobNumber is set. The results may then be cut to employees and headed by an
 * "external option" entry built from the typed text. Tapping a row or Clear sends either the
 * updated FormField or a CContact, then pops the page modally or not, according to IsModal.
 */
using PrileLix.Converters;
using PrileLix.Forms;
using PrileLix.Utility;
using Shiny;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace PrileLix.Contacts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactSelectPage : ContentPage
    {
        public string JobNumber = "";
        public string FieldName = "Default";
        public bool EmployeesOnly;
        public List<CContact> ContactList = new List<CContact>();
        public List<CContact> FilteredContactList = new List<CContact>();
        public CFormField FormField;
        public bool IsModal = true;
        public bool IsPageBusy;

        /// <summary>
        /// Token source for the pending debounce delay; every keystroke replaces it and cancels the
        /// old one.
        /// </summary>
        private CancellationTokenSource throttleCts = new CancellationTokenSource();

        public ContactSelectPage(string JobNumber = "", CFormField FormField = null, string FieldName = "Default", bool EmployeesOnly = false, bool IsModal = true)
        {
            InitializeComponent();
            this.JobNumber = JobNumber;
            this.EmployeesOnly = EmployeesOnly;
            this.FieldName = FieldName;
            this.FormField = FormField;
            this.IsModal = IsModal;

            // "CreatedBy" forces employees-only whatever the caller passed.
            if (FieldName == "CreatedBy")
            {
                this.EmployeesOnly = true;
            }

            // A form field overrides FieldName, prefills the search bar with the field's current
            // text and titles the page with the field name.
            if (FormField != null)
            {
                this.FieldName = FormField.FieldName;
                ContactSearchBar.Text = FormField.FieldValue.ValueText;
                ContactSelectContentPage.Title = FormField.FieldName;
            }
        }

        private void ContactSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Swaps in a fresh source atomically and cancels the previous one, so only the delay
            // from the latest keystroke can still complete.
            Interlocked.Exchange(ref throttleCts, new CancellationTokenSource()).Cancel();
            // OnlyOnRanToCompletion skips cancelled delays, and the captured context runs
            // PerformSearch on the UI thread so it can touch controls. Example: typing "sm" then
            // "smi" within 500 ms cancels the "sm" delay, so only "smi" is searched.
            Task.Delay(TimeSpan.FromMilliseconds(500), throttleCts.Token)
           .ContinueWith(c => { PerformSearch(e.NewTextValue); },
              CancellationToken.None,
              TaskContinuationOptions.OnlyOnRanToCompletion,
              TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async void PerformSearch(string FilterString)
        {
            ShowLoadingIndicator();
            if (CDevice.IsDeviceConnectedToInternet() == false)
            {
                HideLoadingIndicator();
                await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                return;
            }
            // Null or one-character text skips the API; only the external option can appear then.
            if (FilterString != null && FilterString.Length >= 2)
            {
                ContactList = new List<CContact>();
                // Empties the visible list while the query is in flight.
                ContactListView.ItemsSource = ContactList;
                List<CContact> results;
                if (string.IsNullOrWhiteSpace(JobNumber))
                {
                    results = await CContact.QueryApiForContacts(FilterString, "");
                }
                else
                {
                    results = await CContact.QueryApiForJobContacts(JobNumber, FilterString);
                }
                // The text changed during the await, so these results are stale and are dropped;
                // the newer search fills the list.
                if (FilterString != ContactSearchBar.Text) { return; }
                ContactList = results;

                if (EmployeesOnly == true)
                {
                    // Employees are recognised by a non-blank ExternalID.
                    ContactList.RemoveAll(t => string.IsNullOrWhiteSpace(t.ExternalID));
                }

                if (FormField != null && (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_ADDRESS_BOOK_WITH_EXTERNAL ||
                    FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL))
                {
                    // A synthetic entry with ContactID -1 goes first, carrying the raw search text
                    // as FullName so a value outside the address book can be chosen.
                    ContactList = ContactList.Prepend(new CContact {
                        FullNameDisplay = "## External Option ## - " + FilterString,
                        FullName = FilterString,
                        ContactID = -1
                    }).ToList();
                }
            }
            else
            {
                // Short text clears the list, but fields that allow external values still get the
                // external entry, e.g. "J" yields an entry named "J".
                ContactList = new List<CContact>();
                ContactListView.ItemsSource = ContactList;
                
                if (FormField != null)
                {
                    if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_ADDRESS_BOOK_WITH_EXTERNAL ||
                        FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL)
                    {
                        ContactList = ContactList.Prepend(new CContact
                        {
                            FullNameDisplay = "## External Option ## - " + FilterString,
                            FullName = FilterString,
                            ContactID = -1
                        }).ToList();
                    }
                }
            }
            HideLoadingIndicator();
            ContactListView.ItemsSource = ContactList;
        }

        public void ShowLoadingIndicator()
        {
            // The list view's pull-to-refresh spinner serves as the loading indicator.
            ContactListView.IsRefreshing = true;
        }

        public void HideLoadingIndicator()
        {
            ContactListView.IsRefreshing = false;
        }

        private void ContactListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Ignores further taps while one selection is being sent and the page closed.
            if (IsPageBusy == true) { return; }
            IsPageBusy = true;
            CContact contact = (CContact)((ListView)sender).SelectedItem;
            try
            {
                // Stamps the field name on the contact so receivers without a form field can tell
                // which field it is for.
                contact.FieldName = FieldName;
                if (FormField != null)
                {
                    // With a form field, the contact is stored on the field as a drop-down option
                    // and the field itself is sent.
                    FormField.FieldValue.SelectedDropDownOption = CFormFieldDropDownOption.ConvertContact(contact);
                    MessagingCenter.Send(this, "ContactSelected", FormField);
                }
                else
                {
                    MessagingCenter.Send(this, "ContactSelected", contact);
                }
            }
            catch (Exception)
            {

            }
            
            // The catch above swallows exceptions, so the page closes even if sending failed.
            if (IsModal == true)
            {
                Navigation.PopModalAsync(false);
            }
            else
            {
                Navigation.PopAsync();
            }
            IsPageBusy = false;
        }

        private void ClearButton_Clicked(object sender, EventArgs e)
        {
            if (FormField != null)
            {
                // Clearing sends an empty option, or a contact holding only FieldName, so
                // receivers see the selection removed.
                FormField.FieldValue.SelectedDropDownOption = new CFormFieldDropDownOption();
                MessagingCenter.Send(this, "ContactSelected", FormField);
            }
            else
            {
                MessagingCenter.Send(this, "ContactSelected", new CContact {
                    FieldName = FieldName
                });
            }
            if (IsModal == true)
            {
                Navigation.PopModalAsync(false);
            }
            else
            {
                Navigation.PopAsync();
            }
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            // Back closes the page without sending any message, leaving the selection unchanged.
            if (IsModal == true)
            {
                Navigation.PopModalAsync(false);
            }
            else
            {
                Navigation.PopAsync();
            }
        }
    }
}
