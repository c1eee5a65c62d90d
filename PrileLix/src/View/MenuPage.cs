/*
 * The app's main menu page. On construction it reads an unsaved form and an unsaved deficiency
 * from stored settings and queues a prompt for each one found, asking the user to resume it or
 * discard it. Menu buttons carry a numeric id string in their BindingContext. MenuItem_Tapped
 * parses that id, and NavigateFromMenu maps it to a page pushed onto the navigation stack. Each
 * time the page appears, OnAppearing sets the logo, starts a version check, shows pending upload
 * counts on the buttons, and may push the synchronize page once when sync on launch is enabled.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PrileLix.Contacts;
using PrileLix.CCNs;
using PrileLix.Drawings;
using PrileLix.Specifications;
using PrileLix.SiteInstructions;
using PrileLix.Documents;
using PrileLix.Expenses;
using PrileLix.Forms;
using PrileLix.ProjectPhotos;
using PrileLix.PurchaseOrders;
using PrileLix.Punchlist;
using PrileLix.Quality;
using PrileLix.RFIs;
using PrileLix.Synchronize;
using PrileLix.Utility.Authentication;
using PrileLix.Utility;
using PrileLix.VariablePurchaseOrders;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Submittals;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Flag that makes MenuItem_Tapped ignore taps while it is set.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        /// <summary>
        /// Holds the login icon text and colour, which OnAppearing resets to empty strings on every
        /// appearance.
        /// </summary>
        public CAuthentication LoginAuth { get; set; } = new CAuthentication();

        /// <summary>
        /// Once true, OnAppearing no longer pushes the launch synchronization. It is set just
        /// before that push, so the launch sync happens at most once per page instance.
        /// </summary>
        public bool SyncOnStart;

        public MenuPage()
        {
            InitializeComponent();

            AppVersionLabel.Text = Settings.APP_VERSION;
            
            //Check for an unsaved form
            CForm UnsavedForm = Settings.GetUnsavedForm();
            // A non-null stored form means the user left a form part-way through editing.
            if (UnsavedForm != null)
            {
                SyncOnStart = false;

                // Posting to the main thread queues the prompt to run after the constructor
                // returns, rather than awaiting an alert inside the constructor.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // DisplayAlert returns true for the accept button ("Resume") and false for the
                    // cancel button ("Delete").
                    if (await DisplayAlert(UnsavedForm.FormTemplate.TemplateName, "We found unsaved data on a form you were working on, do you want to Resume the form or Delete the data?",
                    "Resume", "Delete"))
                    {
                        await Navigation.PushAsync(new FormPage(UnsavedForm), true);
                    }
                    else
                    {
                        // Choosing Delete stores null, so the same form is not offered again the
                        // next time this page is built.
                        Settings.SetUnsavedForm(null);
                    }
                });
            }
            
            // Same resume-or-delete check for a stored deficiency. If both a form and a deficiency
            // are stored, both prompts are queued.
            CDeficiency UnsavedDeficiency = Settings.GetUnsavedDeficiency();
            if (UnsavedDeficiency != null)
            {
                SyncOnStart = false;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The title is the project number. GetTypeText names the record kind, because
                    // deficiencies and NCRs share the CDeficiency type, as the two list pages in
                    // NavigateFromMenu show.
                    if (await DisplayAlert(UnsavedDeficiency.ProjectNumber, "We found unsaved data on a " + UnsavedDeficiency.GetTypeText() + " you were working on, do you want to Resume or Delete the data?",
                    "Resume", "Delete"))
                    {
                        await Navigation.PushAsync(new DeficiencyEditPage(UnsavedDeficiency));
                    }
                    else
                    {
                        // Storing null drops the saved deficiency so it is not prompted for again.
                        Settings.SetUnsavedDeficiency(null);
                    }
                });
            }
        }

        /// <summary>
        /// The expression-bodied property builds a new Command each time it is read.
        /// </summary>
        public ICommand SettingsTapped => new Command(async () => {
            await Navigation.PushAsync(new SettingsPage(), true);
        });

        public ICommand LoginTapped => new Command(async () => {
            await Navigation.PushAsync(new LoginPage(), true);
        });

        /// <summary>
        /// Each menu button's BindingContext must be a string holding an integer id; otherwise the
        /// cast or int.Parse throws. For example, "13" leads to NavigateFromMenu(13), which opens
        /// the deficiency list.
        /// </summary>
        public void MenuItem_Tapped(object sender, EventArgs args)
        {
            // A tap that arrives while the busy flag is set is dropped.
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;

            var button = sender as Button;
            var viewId = (string)button.BindingContext;

            NavigateFromMenu(int.Parse(viewId));

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Unlisted ids such as 4, and id 1, fall through to the default case and navigate nowhere.
        /// Any exception raised while constructing or pushing a page is caught and shown to the
        /// user instead of propagating.
        /// </summary>
        public async Task NavigateFromMenu(int Id)
        {
            //Try/Catch is done due to unaxpected crash upon hanging on this page
            try
            {
                switch (Id)
                {
                    case 2:
                        await Navigation.PushAsync(new LoginPage(), true);   // LOGIN
                        break;
                    case 3:
                        await Navigation.PushAsync(new SignaturePage(), true);   // Signature
                        break;
                    case 5:
                        // The menu passes false here, while the launch sync in OnAppearing passes
                        // true.
                        await Navigation.PushAsync(new SynchronizePage(false), true);   // Synchronize
                        break;
                    case 6:
                        await Navigation.PushAsync(new ContactListPage(), true);   // Contacts
                        break;
                    case 7:
                        await Navigation.PushAsync(new CrisisPage(), true);   // Crisis
                        break;
                    case 8:
                        await Navigation.PushAsync(new CollectiveAgreementPage(), true); // Collective Agreements
                        break;
                    case 11:
                        await Navigation.PushAsync(new PurchaseOrderListPage(), true); // Purchase Orders
                        break;
                    case 10:
                        await Navigation.PushAsync(new ExpensesListPage(), true); // Expenses
                        break;
                    case 9:
                        await Navigation.PushAsync(new FormTemplateListPage(), true); // Forms new
                        break;
                    case 23:
                        await Navigation.PushAsync(new MyFormsListPage(), true); // My Forms
                        break;
                    case 12:
                        await Navigation.PushAsync(new ProjectPhotosListPage(), true); // ProjectPhotos
                        break;
                    case 13:
                        // Deficiencies and NCRs share one list page, and the enum argument selects
                        // which record type it lists.
                        await Navigation.PushAsync(new DeficiencyListPage(CDeficiency.eDeficiencyType.DEFICIENCY), true); // Deficiencies
                        break;
                    case 24:
                        await Navigation.PushAsync(new DeficiencyListPage(CDeficiency.eDeficiencyType.NCR), true); // NCRs
                        break;
                    case 14:
                        await Navigation.PushAsync(new ITPItemListPage(), true); // ITP Items
                        break;
                    case 15:
                        await Navigation.PushAsync(new VariableItemReceiptListPage(), true); // Variable PO Receipts
                        break;
                    case 16:
                        await Navigation.PushAsync(new SettingsPage(), true); // Settings
                        break;
                    case 17:
                        await Navigation.PushAsync(new DrawingListPage(false), true); // Drawings
                        break;
                    case 18:
                        await Navigation.PushAsync(new SpecificationListPage(false), true); // Specifications
                        break;
                    case 19:
                        await Navigation.PushAsync(new CCNListPage(), true); // CCNs
                        break;
                    case 20:
                        await Navigation.PushAsync(new SiteInstructionsListPage(), true); // Site Instructions
                        break;
                    case 21:
                        await Navigation.PushAsync(new SubmittalListPage(), true); // Submittals
                        break;
                    case 22:
                        await Navigation.PushAsync(new RFIListPage(), true); // RFIs
                        break;
                    case 1:
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // The alert shows the exception message, with the help desk text on its only
                // button.
                DisplayAlert("Problem During Navigation", e.Message, "Please contact Help Desk/I.T.");
            }
        }

        /// <summary>
        /// Runs on every appearance, including when a pushed page is popped back to this one, so
        /// the logo and upload counts refresh after the user edits or syncs.
        /// </summary>
        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            // A favorite company ID of "0" falls back to the embedded small logo resource. Any
            // other ID uses that company's logo path.
            if (CompanySelector.GetFavoriteCompany().CompanyID != "0")
            {
                MenuLogo.Source = CompanySelector.GetFavoriteCompany().Submittal_Logo_Path;
            }
            else
            {
                MenuLogo.Source = ImageSource.FromResource("PrileLix.SharedResources.logo_small.png");
            }

            // Started without awaiting, so the counts below are set while the version check and
            // its alerts are still pending.
            ToggleAppOutdatedButtonVisibility();

            // The four counts of items waiting to upload drive both the per-section labels and the
            // synchronize total.
            int FormCount = CForm.GetNumberOfFormsToUpload();
            int ProjectPhotoCount = CProjectPhoto.GetNumberOfProjectPhotosToUpload();
            int DeficiencyCount = CDeficiency.GetNumberOfDeficienciesToUpload();
            int NCRCount = CDeficiency.GetNumberOfNCRsToUpload();

            // A positive count is appended in parentheses: with 3 forms the label reads "Forms
            // (3)", and with 0 it reads "Forms".
            if (FormCount > 0)
            {
                FormsButton.Text = string.Format("Forms ({0})", FormCount);
            }
            else
            {
                FormsButton.Text = "Forms";
            }

            if (ProjectPhotoCount > 0)
            {
                ProjectPhotosButton.Text = string.Format("Project Photos ({0})", ProjectPhotoCount);
            }
            else
            {
                ProjectPhotosButton.Text = "Project Photos";
            }

            if (DeficiencyCount > 0)
            {
                PunchlistButton.Text = string.Format("Punchlist ({0})", DeficiencyCount);
            }
            else
            {
                PunchlistButton.Text = "Punchlist";
            }

            if (NCRCount > 0)
            {
                NCRButton.Text = string.Format("NCRs ({0})", NCRCount);
            }
            else
            {
                NCRButton.Text = "NCRs";
            }

            // For example, 2 forms, 1 photo, 0 deficiencies and 4 NCRs give "Synchronize (7)". The
            // total is shown only when it is above zero.
            int TotalSyncItems = FormCount + ProjectPhotoCount + DeficiencyCount + NCRCount;
            if (TotalSyncItems > 0)
            {
                SynchronizeButton.Text = string.Format("Synchronize ({0})", TotalSyncItems);
            }
            else
            {
                SynchronizeButton.Text = "Synchronize";
            }

            LoginAuth.LoginIcon = "";
            LoginAuth.LoginIconColour = "";

            // The 100 ms wait before the launch-sync check happens only on iOS.
            if (Device.RuntimePlatform == Device.iOS)
            {
                await Task.Delay(100);
            }

            // The sync-on-launch setting must be on and SyncOnStart still false. SyncOnStart is
            // set before the push, so returning from the synchronize page does not trigger another
            // launch sync.
            if (Settings.GetSyncOnAppLaunch() && !SyncOnStart)
            {
                SyncOnStart = true;
                await Navigation.PushAsync(new SynchronizePage(true), true);
            }
        }

        /// <summary>
        /// Refreshes the outdated and unsupported flags, then shows an alert naming the store that
        /// matches the runtime platform. Platforms other than iOS and Android get a generic store
        /// message.
        /// </summary>
        public async void ToggleAppOutdatedButtonVisibility()
        {
            // The flags are read only after this await, so they reflect the refreshed state.
            await CAppDetails.PopulateIsAppOutdated();
            if (CAppDetails.IsAppOutdated)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await DisplayAlert("New Version Available", "Install the latest version from the App Store.", CPopup.GenericCancel);
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    await DisplayAlert("New Version Available", "Install the latest version from the Play Store.", CPopup.GenericCancel);
                }
                else
                {
                    await DisplayAlert("New Version Available", "Install the latest version from the store.", CPopup.GenericCancel);
                }
            }

            // This check is separate from the outdated check rather than an else branch, so if
            // both flags are set the user sees two alerts, one after the other.
            if (CAppDetails.IsAppUnsupported)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await DisplayAlert("Version Unsupported", "Install the latest version from the App Store. The one currently installed will not function properly.", CPopup.GenericCancel);
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    await DisplayAlert("Version Unsupported", "Install the latest version from the Play Store. The one currently installed will not function properly.", CPopup.GenericCancel);
                }
                else
                {
                    await DisplayAlert("Version Unsupported", "Install the latest version from the store. The one currently installed will not function properly.", CPopup.GenericCancel);
                }
            }
        }
    }
}
