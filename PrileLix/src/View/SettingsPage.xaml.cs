/*
 * Keeps stored on/off preferences and the page's switches in step. The constructor copies each
 * stored value into its switch once the XAML-built controls exist. Each Toggled handler then
 * writes its switch's new state straight back to Settings, so every change is saved as soon as it
 * is made. The seven preferences cover photo caching for five kinds of record, syncing at launch
 * and syncing new project photos.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Utility;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent();
            // Must come after InitializeComponent, which creates the switch fields; before that
            // call they are null.
            ExpensePhotosCachingSwitch.IsToggled = Settings.GetAreExpensePhotosCached();
            ProjectPhotosCachingSwitch.IsToggled = Settings.GetAreProjectPhotosCached();
            PunchlistPhotosCachingSwitch.IsToggled = Settings.GetArePunchlistPhotosCached();
            PurchaseOrderPhotosCachingSwitch.IsToggled = Settings.GetArePurchaseOrderPhotosCached();
            VPOCachingSwitch.IsToggled = Settings.GetAreVPOPhotosCached();
            AutoSyncSwitch.IsToggled = Settings.GetSyncOnAppLaunch();
            SynchronizePhotos.IsToggled = Settings.GetSyncNewProjectPhotos();
        }

        private void ExpensePhotosCachingSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // Reads the switch itself rather than e.Value; during a Toggled event both hold the
            // same new state.
            Settings.SetAreExpensePhotosCached(ExpensePhotosCachingSwitch.IsToggled);
        }

        private void ProjectPhotosCachingSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SetAreProjectPhotosCached(ProjectPhotosCachingSwitch.IsToggled);
        }

        private void PunchlistPhotosCachingSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SetArePunchlistPhotosCached(PunchlistPhotosCachingSwitch.IsToggled);
        }

        private void PurchaseOrderPhotosCachingSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SetArePurchaseOrderPhotosCached(PurchaseOrderPhotosCachingSwitch.IsToggled);
        }

        private void VPOCachingSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SetAreVPOPhotosCached(VPOCachingSwitch.IsToggled);
        }

        private void AutoSyncSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SetSyncOnAppLaunch(AutoSyncSwitch.IsToggled);
        }

        private void SynchronizePhotos_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SetSyncNewProjectPhotos(SynchronizePhotos.IsToggled);
        }

        protected override void OnAppearing()
        {
            // A false flag in the shared CDevice state is set back to true and the call returns,
            // so only the one appearance that finds it false is affected.
            if (!CDevice.IsOnAppearingAllowedToExecute)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }
        }
    }
}
