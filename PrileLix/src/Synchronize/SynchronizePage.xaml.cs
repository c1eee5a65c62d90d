/*
 * Runs a data synchronization screen. The sync button, or the auto-start flag, checks network
 * access and the logged-in user's authentication, then runs CSynchronize.SynchronizeAll. While it
 * runs, MessagingCenter messages sent with a CSynchronize update the progress bar, the label and
 * the error list. A busy flag in Settings is set during a sync or an email action and cleared on
 * the normal exit paths, and it disables the sync button when the page opens. Errors left after a
 * run can be copied to the clipboard or emailed, and both use the same newline-joined text.
 */
using PrileLix.DependencyServices;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Synchronize
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SynchronizePage : ContentPage
    {
        /// <summary>
        /// When true, a sync that ends with an empty ErrorList pops this page. The constructor sets
        /// it when auto-starting.
        /// </summary>
        public bool ReturnToMenuOnSucces = false;

        /// <summary>
        /// Bound to ErrorListView. It is replaced with a new collection rather than cleared, so
        /// ItemsSource is reassigned each time it changes.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ErrorList { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();


        public SynchronizePage(bool AutoStartSync = false)
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, true);
            NavigationPage.SetHasNavigationBar(this, true);
            // If the busy flag is still set, the button stays disabled until a completion message
            // or a reset re-enables it.
            if (Settings.IsSyncPageBusy())
            {
                SyncButton.IsEnabled = false;
            }

            // Animates the bar to LoadingPercent over 100 ms. LoadingPercent is a 0 to 1 fraction,
            // as ProgressTo expects. Any exception is swallowed so a message cannot crash the
            // page.
            MessagingCenter.Subscribe<CSynchronize>(this, "UpdateProgressBarCommand", async (CSynchronize Sender) =>
            {
                try
                {
                    if (Sender == null) { return; }
                    await SyncProgressBar.ProgressTo(Sender.LoadingPercent, 100, Easing.Linear);
                    UpdateProgressLabel(Sender);
                    // Shows the list as soon as errors exist, although its items are only filled
                    // in when the completion message arrives.
                    if (Sender.ErrorList.Count > 0)
                    {
                        ErrorListView.IsVisible = true;
                    }
                }
                catch { }
            });

            // Success needs LoadingPercent exactly 1 and no errors. Any other combination, such as
            // 0.8 with no errors, takes the failure branch and turns the bar red.
            MessagingCenter.Subscribe<CSynchronize>(this, "SyncingCompleteCommand", (CSynchronize Sender) =>
            {
                try
                {
                    if (Sender == null) { return; }

                    UpdateProgressLabel(Sender);

                    // ResetPageElements clears the busy flag, sets the bar to 0 and sets the label
                    // to "Ready to Sync".
                    if (Sender.LoadingPercent == 1 && Sender.ErrorList.Count == 0)
                    {
                        SyncButton.IsEnabled = true;
                        ResetPageElements();
                        // DisplayAlert is not awaited, so the error list below is filled while the
                        // popup is showing.
                        if (Sender.DisplayResultPopup)
                            DisplayAlert(Settings.GenericSuccessTitle, "Your data has been successfully synchronized.", Settings.GenericCancel);
                    }
                    else
                    {
                        // The failure branch keeps the bar at its last position so the user can
                        // see where it stopped; only its colour changes.
                        SyncButton.IsEnabled = true;
                        Settings.SetIsSyncPageBusy(false);
                        this.HideLoadingIndicator();
                        if (Sender.DisplayResultPopup)
                            DisplayAlert(Settings.GenericErrorTitle, "Your data failed to synchronize properly. See what went wrong below.", Settings.GenericCancel);
                        SyncProgressBar.ProgressColor = Color.Red;
                    }

                    // SyncButton_Clicked reads this collection after SynchronizeAll returns to
                    // decide whether to leave the page. That decision therefore depends on this
                    // handler having run by then.
                    this.ErrorList = new System.Collections.ObjectModel.ObservableCollection<string>();
                    foreach (var item in Sender.ErrorList)
                    {
                        ErrorList.Add(item);
                    }
                    ErrorListView.ItemsSource = ErrorList;

                    if (ErrorList.Count > 0)
                    {
                        ErrorListView.IsVisible = true;
                    }
                }
                catch { }
            });

            if (AutoStartSync)
            {
                try
                {
                    ReturnToMenuOnSucces = true;
                    // The handler reads neither argument, so passing null is accepted.
                    SyncButton_Clicked(null, null);
                }
                catch { }
            }

        }

        async private void SyncButton_Clicked(object sender, EventArgs e)
        {


            SyncButton.IsEnabled = false;
            // Clears errors and the red bar from the previous run before new progress messages
            // arrive.
            ResetPageElements();
            ProgressLabel.Text = "Preparing to Sync, Please Wait...";
            Settings.SetIsSyncPageBusy(true);
            ShowLoadingIndicator();

            //1) is internet access available? prompt user if not
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                // Also hides the loading indicator. The busy flag is cleared again after the alert
                // is dismissed.
                ResetPageElements();
                await DisplayAlert(Settings.GenericErrorTitle, "Your device is not currently connected to the internet. Please connect to a network, or check your connectivity settings. If this issue persists, call IT Helpdesk.", Settings.GenericCancel);
                SyncButton.IsEnabled = true;
                Settings.SetIsSyncPageBusy(false);
                return;
            }

            //2) if access available, is user logged in? if not navigate to login screen
            bool isLoggedIn = false;
            // A null result means no authenticated user. The platform parameters come from the
            // IAuthenticator dependency service.
            var authResult = await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters());

            if (authResult == null)
            {
                ResetPageElements();
                await DisplayAlert(Settings.GenericErrorTitle, "Failed to authenticate you. Please log in.", Settings.GenericCancel);
                SyncButton.IsEnabled = true;
                Settings.SetIsSyncPageBusy(false);
                isLoggedIn = false;
            }
            else
            {
                isLoggedIn = true;
            }

            if (isLoggedIn)
            {
                CSynchronize synchronizeObject = new CSynchronize();
                // Shows the starting percent of the new object, for example "0%" when
                // LoadingPercent is 0.
                this.UpdateProgressLabel(synchronizeObject);
                await synchronizeObject.SynchronizeAll();

                //wait til sync is complete and havent logout then return to main-page
                if (this.ErrorList.Count < 1 && this.ReturnToMenuOnSucces == true)
                {
                    Navigation.PopAsync(true);
                }
            }
            else
            {
                // The busy flag and the button were already restored above, so returning from
                // login leaves the page usable.
                Navigation.PushAsync(new View.LoginPage(), true);
            }
        }

        async private void CopyClipboardButton_Clicked(object sender, EventArgs e)
        {
            // Does nothing while a sync or email action holds the busy flag.
            if (Settings.IsSyncPageBusy())
            {
                return;
            }
            await Clipboard.SetTextAsync(this.GetErrorMessagesAsString());
            Settings.SetIsSyncPageBusy(false);
        }

        async private void EmailErrorsButton_Clicked(object sender, EventArgs e)
        {
            if (Settings.IsSyncPageBusy())
            {
                return;
            }

            // Set so that repeated taps cannot open several composers. It is cleared after the try
            // block whether composing succeeded or threw.
            Settings.SetIsSyncPageBusy(true);

            try
            {
                List<string> toEmail = new List<string>();
                toEmail.Add(Settings.IT_SUPPORT_EMAIL_ADDRESS);
                await Xamarin.Essentials.Email.ComposeAsync(new EmailMessage()
                {
                    To = toEmail,
                    Subject = Settings.IT_SUPPORT_EMAIL_SUBJECT,
                    Body = $"Something went wrong when I tried to synchronize the Fieldbook App (version {Settings.APP_VERSION}). \n\nPhone Info: {CDevice.GetDeviceInformation()} \n\n Here's what happened: \n\n{this.GetErrorMessagesAsString()}"
                });
            }
            catch (Exception)
            {
                // Any exception from ComposeAsync ends up here and shows this alert.
                await DisplayAlert(CPopup.GenericErrorTitle, "Something went wrong while trying to open your phone's email app.", CPopup.GenericCancel);
            }

            Settings.SetIsSyncPageBusy(false);

        }

        /// <summary>
        /// Returning true consumes the hardware back press, and the page pops itself with animation
        /// instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Navigation.PopAsync(true);
            return true;
        }

        /// <summary>
        /// Adds "\n" after each error. For example, ["A","B"] gives "A\nB\n", and an empty list
        /// gives an empty string.
        /// </summary>
        private string GetErrorMessagesAsString()
        {
            string messageToCopy = "";
            foreach (var errorMessage in ErrorList)
            {
                messageToCopy += errorMessage + "\n";
            }
            return messageToCopy;
        }

        public void ResetPageElements()
        {
            Settings.SetIsSyncPageBusy(false);
            // A new instance removes the previous run's items, and ItemsSource must be pointed at
            // it because the view still holds the old one.
            ErrorList = new System.Collections.ObjectModel.ObservableCollection<string>();
            ErrorListView.ItemsSource = ErrorList;
            SyncProgressBar.Progress = 0;
            SyncProgressBar.ProgressColor = Color.Blue;
            ProgressLabel.Text = "Ready to Sync";
            this.HideLoadingIndicator();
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

        public void UpdateProgressLabel(CSynchronize SynchronizeObject)
        {
            // The value is truncated, so 0.999 gives 99 and shows "99%". Only a value that
            // truncates to exactly 100 shows "Ready to Sync".
            if ((int)(SynchronizeObject.LoadingPercent * 100) == 100)
            {
                ProgressLabel.Text = "Ready to Sync";
            }
            else
            {
                ProgressLabel.Text = ((int)(SynchronizeObject.LoadingPercent * 100)).ToString() + "%";
            }
        }

        protected override void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true; //reset the on apearing tracker since this is our root page
        }

        private void HomeButton_Clicked(object sender, EventArgs e)
        {
            // The count is read once, so one PopAsync is issued for each page on the stack at the
            // time of the tap. The calls are not awaited.
            for (int i = 0, count = this.Navigation.NavigationStack.Count; i < count; i++)
            {
                Navigation.PopAsync();
            }
        }
    }
}
