/*
 * Builds the job contacts page entirely in code: a search bar sits above a list view whose rows
 * come from a template selector, and a loading indicator is layered over the list in an absolute
 * layout. When the page appears, GetData reads the stored last job number, fetches that job's
 * contacts, turns them into view models ordered by workshop and binds them. Typing in the search
 * bar filters that cached list in memory and does not fetch again. The toolbar button shows the
 * job number and opens a job text popup.
 */
using PrileLix.Converters;
using PrileLix.Helper;
using PrileLix.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrileLix.Contacts
{
    public partial class ContactListPage : ContentPage
    {
        /// <summary>
        /// Cache of the last fetched contacts: GetData(bool) refills it and the search overload
        /// filters it, so a search typed before the first load finishes returns an empty list.
        /// </summary>
        private List<JobContactListViewModel> contactListVMs = new List<JobContactListViewModel>();

        private ContentPage ContactListContentPage;
        private ToolbarItem JobNumberNavButton;
        private SearchBar ContactSearchBar;
        private ListView ContactListView;
        private ActivityIndicator LoadingIndicator;

        public ContactListPage()
        {
            InitializeComponent();

            this.Title = "Job Contacts";
        }

        /// <summary>
        /// Stands in for a XAML InitializeComponent. It registers the templates, the selector and a
        /// converter as page resources, then builds the toolbar item, search bar, list and
        /// indicator. List and indicator both get proportional bounds (0,0,1,1), so each fills the
        /// whole layout and the indicator covers the list.
        /// </summary>
        private void InitializeComponent()
        {
            ContactListContentPage = this;

            var nameCompanyPhoneTemplate = new DataTemplate(LoadNameCompanyPhoneTemplate);
            var nameCompanyPhoneMobileTemplate = new DataTemplate(LoadNameCompanyPhoneMobileTemplate);
            var nameCompanyRolePhoneTemplate = new DataTemplate(LoadNameCompanyRolePhoneTemplate);
            var nameCompanyRolePhoneMobileTemplate = new DataTemplate(LoadNameCompanyRolePhoneMobileTemplate);
            var defaultTemplate = new DataTemplate(LoadDefaultTemplate);

            var contactTemplateSelector = new ContactTemplateSelector()
            {
                DefaultTemplate = defaultTemplate,
                NameCompanyPhoneTemplate = nameCompanyPhoneTemplate,
                NameCompanyPhoneMobileTemplate = nameCompanyPhoneMobileTemplate,
                NameCompanyRolePhoneTemplate = nameCompanyRolePhoneTemplate,
                NameCompanyRolePhoneMobileTemplate = nameCompanyRolePhoneMobileTemplate
            };

            this.Resources = new ResourceDictionary()
            {
                { "nameCompanyPhoneTemplate", nameCompanyPhoneTemplate },
                { "nameCompanyPhoneMobileTemplate", nameCompanyPhoneMobileTemplate },
                { "nameCompanyRolePhoneTemplate", nameCompanyRolePhoneTemplate },
                { "nameCompanyRolePhoneMobileTemplate", nameCompanyRolePhoneMobileTemplate },
                { "defaultTemplate", defaultTemplate },
                { "contactTemplateSelector", contactTemplateSelector },
                { "StringToBool", new StringToBoolConverter() }
            };

            this.SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            this.Title = "Job Contacts";

            JobNumberNavButton = new ToolbarItem();
            JobNumberNavButton.Clicked += JobNumberNavButton_Clicked;
            this.ToolbarItems.Add(JobNumberNavButton);

            ContactSearchBar = new SearchBar()
            {
                Placeholder = "Who are you looking for?"
            };
            ContactSearchBar.TextChanged += ContactSearchBar_TextChanged;

            ContactListView = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                IsPullToRefreshEnabled = false,
                HasUnevenRows = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = contactTemplateSelector,
                Footer = new Label()
            };
            AbsoluteLayout.SetLayoutFlags(ContactListView, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(ContactListView, new Rectangle(0, 0, 1, 1));

            LoadingIndicator = new ActivityIndicator()
            {
                Color = Color.FromHex("#034490"),
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutFlags(LoadingIndicator, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(LoadingIndicator, new Rectangle(0, 0, 1, 1));

            var contentLayout = new AbsoluteLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            contentLayout.Children.Add(ContactListView);
            contentLayout.Children.Add(LoadingIndicator);

            var pageLayout = new StackLayout();
            pageLayout.Children.Add(ContactSearchBar);
            pageLayout.Children.Add(contentLayout);

            this.Content = pageLayout;
        }

        /// <summary>
        /// Runs each time the page is shown, so the contacts are fetched again on every appearance;
        /// BindingContext is set only once the fetch completes.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            this.BindingContext = await GetData();
        }
        
        private async Task<List<JobContactListViewModel>> GetData(bool forceRefresh = false)
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            string jobNumber = ContentHelper.CheckForValue(await SecureStorageHelper.GetLocalValueOnly("LastEmployeeJobNumber"));
            JobNumberNavButton.Text = "Job#: " + jobNumber;

            JobContacts jobContacts = await CosmosRestHelper.GetContactList(jobNumber);

            // Cleared before refilling so that repeated appearances do not duplicate contacts.
            contactListVMs.Clear();

            // Shops are visited in enum order, so the list is grouped by workshop, and a contact
            // is added only when its Shop equals one of the workshop numbers.
            foreach (int shopNumber in Enum.GetValues(typeof(WorkshopLocation)))
            {
                // Union drops duplicates by default equality, and its second sequence is taken
                // from jobContacts itself, so this yields each contact of jobContacts once.
                foreach (JobContact contact in jobContacts.Union(jobContacts.Where(x => x.Ccti.Equals(DefaultValues.CompanyNumber())).ToList()).Where(y => y.Shop.Equals(shopNumber)))
                {
                    var contactListVM = new JobContactListViewModel()
                    {
                        IsJobSmallWorkOrder = jobContacts.Header.IsSmallHeader(),
                        Shop = contact.GetShop(),
                        Shopnumber = shopNumber,
                        Employee = contact.GetEmployee(),
                        Company = contact.GetCompany(),

                        Dept = contact.GetDept(),
                        Role = contact.GetRole(),

                        OfficePhoneNumbers = contact.Phone,
                        MobileNumbers = contact.Cellphone,
                        EmailAddress = contact.Email
                    };

                    contactListVMs.Add(contactListVM);
                }
            }

            ContactListView.ItemsSource = contactListVMs;
            // The footer counts the full loaded list, e.g. 12 view models give "12 contacts";
            // searches do not update it.
            ContactListView.Footer = new Label() { Text = contactListVMs.Count + " contacts", HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };

            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;

            return contactListVMs;
        }

        /// <summary>
        /// Filters the cached list case-insensitively on role description, employee, company,
        /// location and every office and mobile number, with nothing awaited; e.g. "elec" matches a
        /// role of "Electrician". Each of those values must be non-null, because ToLower on null
        /// throws.
        /// </summary>
        private async Task<List<JobContactListViewModel>> GetData(string searchNameOrRolePhone, bool forceRefresh = false)
        {
            var searchedContactListVMs = contactListVMs.Where(x => x.Role.Description.ToLower().Contains(searchNameOrRolePhone.ToLower())
                || x.Employee.ToLower().Contains(searchNameOrRolePhone.ToLower())
                || x.Company.ToLower().Contains(searchNameOrRolePhone.ToLower())
                || x.Location.ToLower().Contains(searchNameOrRolePhone.ToLower())
                || x.OfficePhoneNumbers.Any(y => y.ToLower().Contains(searchNameOrRolePhone.ToLower()))
                || x.MobileNumbers.Any(z => z.ToLower().Contains(searchNameOrRolePhone.ToLower())));

            return searchedContactListVMs.ToList();
        }

        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            var lastJobNumber = await SecureStorageHelper.GetLocalValueOnly("LastEmployeeJobNumber");

            // The popup gets the stored job number only when JobTextListPopup.JobTextPopupList has
            // an entry for it; otherwise it opens with "0".
            if (JobTextListPopup.JobTextPopupList.Any(x => x.JobNumber.Equals(ContentHelper.CheckForValue(lastJobNumber))))
            {
                JobTextPopup myPopup = new JobTextPopup(ContentHelper.CheckForValue(lastJobNumber));
                Navigation.ShowPopup(myPopup);
            }
            else
            {
                JobTextPopup myPopup = new JobTextPopup("0");
                Navigation.ShowPopup(myPopup);
            }
        }



        private async void ContactSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            // The filtered list goes to both BindingContext and the list's ItemsSource, while the
            // footer keeps the total count.
            this.BindingContext = ContactListView.ItemsSource = await GetData(e.NewTextValue);

            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }
    }
}
