/*
 * Runs a login screen where two sign-in buttons and a logout button call CAuthentication, then
 * refresh the logged-in label, the company picker and the logo. Each button handler and
 * OnAppearing checks the shared Busy flag first and clears it at the end, so a second tap or an
 * appearance during a running handler returns at once. Company choices flow from
 * CompanySelector.PopulateUserCompanies into its cache and then into CompanyPicker. Picking one
 * stores it as the favorite, resets the SQLite connection and points Settings' root folder at the
 * logged-in user's directory.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;

using PrileLix.DependencyServices;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using Raygun4Xamarin.Forms;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Page-wide reentrancy flag; until a handler that set it true reaches the line that clears
        /// it, every button handler and OnAppearing returns immediately.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Signs in with IsVelromex false. The label is refreshed whether or not login succeeded,
        /// but companies are loaded and the picker shown only on success.
        /// </summary>
        private async void LoginAsJVButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }

            Busy.IsPageBusy = true;

            bool Success = false;

            // Runs before the try block, so the cache is cleared even if Login then throws.
            CAuthentication.ClearUserCache();

            try
            {
                Success = await CAuthentication.Login(DependencyService.Get<IAuthenticator>().GetPlatformParameters(), IsVelromex:false);
                await SetLoggedInTextLabel();

                if (Success)
                {
                    ShowLoadingIndicator();
                    // The welcome alert is not awaited, so company loading continues while the
                    // popup is on screen.
                    DisplayAlert(CPopup.GenericSuccessTitle, "Welcome!", CPopup.GenericCancel);
                    await CompanySelector.PopulateUserCompanies();
                    PopulateCompanyPicker();
                    HideLoadingIndicator();
                    ToggleCompanyPickerVisibility();
                }
            }
            catch (Exception ex)
            {
                // A user cancel is recognized only by this exact message text and is ignored; any
                // other exception shows its message in an alert.
                if (ex.Message != "User canceled authentication")
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, "Something went wrong. Please check your internet connection or contact helpdesk if this issue persists.\n\nError: " + ex.Message, CPopup.GenericCancel);
                }
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Signs in with IsVelromex false replaced by true and loads no companies; it resets the
        /// logo to the bundled image and shows or hides the picker from whatever the company cache
        /// already holds.
        /// </summary>
        private async void PrimaryLoginButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }

            CAuthentication.ClearUserCache();
            Busy.IsPageBusy = true;

            bool Success = false;

            //Need to stop any sync from happening post log in since I'm clearing the cached user
            //This was naively added to the sync schedule
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);

            try
            {
                Success = await CAuthentication.Login(DependencyService.Get<IAuthenticator>().GetPlatformParameters(), IsVelromex:true);
                await SetLoggedInTextLabel();

                if (Success)
                {
                    DisplayAlert(CPopup.GenericSuccessTitle, "Welcome!", CPopup.GenericCancel);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != "User canceled authentication")
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, "Something went wrong. Please check your internet connection or contact helpdesk if this issue persists.\n\nError: " + ex.Message, CPopup.GenericCancel);
                }
            }

            CompanyLogo.Source = ImageSource.FromResource("PrileLix.SharedResources.logo_small.png");
            ToggleCompanyPickerVisibility();
            // Restores the schedule setting saved before login, after success and after a caught
            // failure alike.
            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// A null result means no signed-in user. Otherwise the label shows GetLoggedInDisplayInfo,
        /// and Raygun's user is replaced only when that text contains an at sign, so a plain full
        /// name leaves the previous Raygun user in place.
        /// </summary>
        private async System.Threading.Tasks.Task SetLoggedInTextLabel()
        {
            var Result = await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters());

            if (Result == null)
            {
                LoggedInTextLabel.Text = "Not logged in.";
            }
            else
            {
                //This is JV Email or Fullname
                string Email = CAuthentication.GetLoggedInDisplayInfo();
                LoggedInTextLabel.Text = Email;

                //Only overwrite Raygun's user info if the user is logged in with their company email
                if (Email.Contains("@"))
                {
                    string FullName = CAuthentication.GetLoggedInFullName();
                    RaygunClient.Current.User = new RaygunUserInfo(Email) { FullName = FullName, Email = Email, IsAnonymous = false };
                }
            }
        }

        /// <summary>
        /// Deletes the whole external root directory before clearing the user cache, then resets
        /// label and logo; picker visibility is recomputed from the company cache, which this
        /// handler does not clear.
        /// </summary>
        private async void LogoutButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }

            Busy.IsPageBusy = true;

            DependencyService.Get<IFileUtility>().DeleteDirectory(DependencyService.Get<IFileUtility>().GetExternalRootPath()); //delete directory
            CAuthentication.ClearUserCache();

            LoggedInTextLabel.Text = "Not logged in.";
            CompanyLogo.Source = ImageSource.FromResource("PrileLix.SharedResources.logo_small.png");
            ToggleCompanyPickerVisibility();
            

            await DisplayAlert(CPopup.GenericSuccessTitle, "You've been logged out", CPopup.GenericCancel);

            Busy.IsPageBusy = false;
        }

        public void ShowLoadingIndicator()
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsVisible = false; ;
            LoadingIndicator.IsRunning = false;
        }

        /// <summary>
        /// Shows the picker grid only when the cached list has at least one company; a count of 0
        /// hides it.
        /// </summary>
        public void ToggleCompanyPickerVisibility()
        {
            if (CompanySelector.GetCachedUserCompanies().Count < 1)
            {
                CompanyPickerGrid.IsVisible = false;
            }
            else
            {
                CompanyPickerGrid.IsVisible = true;
            }
        }

        /// <summary>
        /// Binds the cached companies to the picker. A favorite whose CompanyID parses to a
        /// positive number is selected by finding its CompanyName among the picker's item texts;
        /// otherwise the first item is chosen when the list is non-empty, and an empty list leaves
        /// the selection untouched. CompanyID must parse as an integer or int.Parse throws.
        /// </summary>
        public void PopulateCompanyPicker()
        {
            CompanyPicker.ItemsSource = CompanySelector.GetCachedUserCompanies();

            if (int.Parse(CompanySelector.GetFavoriteCompany().CompanyID) > 0)
            {
                //The current, favorite company must already have a prefernce - aka be in their users,
                // so we don't need to check for an out of bounds index
                CompanyPicker.SelectedIndex = CompanyPicker.Items.IndexOf(CompanySelector.GetFavoriteCompany().CompanyName);
            }
            else //Default to the first, non-null company in the list
            {
                if (CompanyPicker.ItemsSource.Count > 0)
                {
                    CompanyPicker.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Fires on any SelectedIndex change, including those made in PopulateCompanyPicker, so
        /// filling the picker also saves a favorite and re-points storage.
        /// </summary>
        private void CompanyPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            //Save the user's favorite company
            if (CompanyPicker.SelectedItem != null)
            {
                //Update the user's favorite company and set up the new directory name
                CompanySelector.SetFavoriteCompany((CompanySelector)CompanyPicker.SelectedItem);
                // The logo is read back from the stored favorite's Submittal_Logo_Path rather than
                // from the picked item.
                CompanyLogo.Source = CompanySelector.GetFavoriteCompany().Submittal_Logo_Path;
            }

            //Since the Root Directory Folder name changed we need to close our existing SQL Connection Object to point to  the new dir
            CSQLite.ClearSQLiteConnectionObject();

            //Update directory to use for the user's data
            Settings.SetRootDirectoryFolderName(CAuthentication.GetRootDirectoryFolderNameOfLoggedInUser());
        }


        /// <summary>
        /// The flag on CDevice is set before the busy check, so it is set even when the rest is
        /// skipped. PopulateUserCompanies must finish before PopulateCompanyPicker, which reads the
        /// cache it fills.
        /// </summary>
        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true; //Just a little protection against event flooding - set to false onDisappearing

            if (Busy.IsPageBusy) { return; }

            Busy.IsPageBusy = true;

            ShowLoadingIndicator();

            await SetLoggedInTextLabel();
            await CompanySelector.PopulateUserCompanies();
            PopulateCompanyPicker();
            ToggleCompanyPickerVisibility();

            // A favorite with a positive CompanyID supplies the logo; zero or a negative ID falls
            // back to the bundled resource image.
            if (int.Parse(CompanySelector.GetFavoriteCompany().CompanyID) > 0)
            {
                CompanyLogo.Source = CompanySelector.GetFavoriteCompany().Submittal_Logo_Path;
            }
            else
            {
                CompanyLogo.Source = ImageSource.FromResource("PrileLix.SharedResources.logo_small.png");
            }

            // The indicator is hidden only after every refresh step above has completed.
            HideLoadingIndicator();

            Busy.IsPageBusy = false;
        }
    }
}
