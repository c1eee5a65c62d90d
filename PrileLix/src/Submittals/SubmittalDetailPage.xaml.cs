/*
 * Shows one submittal revision and lets the user open its attached document. The constructor
 * stores the submittal and starts SetupPage without awaiting it. SetupPage either leaves the page
 * when the submittal has no job, or looks up the matching stored job and binds the page to itself.
 * The download and back handlers share the Busy flag, so a tap on either is ignored while the
 * other is running. The download asks for storage-write permission, pauses scheduled
 * synchronization, fetches and opens the file, and then restores the setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Submittals
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubmittalDetailPage : ContentPage
    {

        /// <summary>
        /// These start as empty instances, so the page has non-null objects before the constructor
        /// replaces SelectedSubmittal and SetupPage replaces Job.
        /// </summary>
        public CSubmittalRevision SelectedSubmittal { get; set; } = new CSubmittalRevision();
        public Model.CJob Job { get; set; } = new Model.CJob();
        public Utility.CBusy Busy { get; set; } = new Utility.CBusy();

        public SubmittalDetailPage(CSubmittalRevision InputSubmittal)
        {
            InitializeComponent();
            this.SelectedSubmittal = InputSubmittal;
            // SetupPage is async void, so the constructor returns before the alert, the job lookup
            // and the binding have finished.
            this.SetupPage();
        }

        private async void SetupPage()
        {
            //Make sure the Job is set
            if (SelectedSubmittal.Job.Length < 1)
            {
                //need to select a job first
                await DisplayAlert(Utility.CPopup.GenericErrorTitle, "Select a Job on the Submittal List page first.", Utility.CPopup.GenericCancel);
                // The page is popped before any binding is set, so an empty job number never
                // reaches the lookup.
                await Navigation.PopAsync();
                return;
            }

            ShowLoadingIndicator();

            this.Title = "Submittal " + this.SelectedSubmittal.SubmittalDisplayNumber;

            //Get Job
            this.Job = Model.CJob.GetJobListFromStorage(false).Where(t => t.JobNumber == this.SelectedSubmittal.Job).DefaultIfEmpty(new Model.CJob()).FirstOrDefault();

            // The lookup above is synchronous. When no stored job has a matching JobNumber,
            // DefaultIfEmpty supplies a blank CJob, so Job is not null here.
            HideLoadingIndicator();

            //Needed to bind this code behind
            this.BindingContext = this;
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

        #region -----Commands-----

        async void DownloadPDFCacheFile(object sender, EventArgs e)
        {
            // This stops repeated taps from starting overlapping downloads, or from downloading
            // while the back navigation is in progress.
            if (this.Busy.IsPageBusy)
            {
                return;
            }

            //Check selected submittal
            if (this.SelectedSubmittal == null || this.SelectedSubmittal.DocumentAttachment == null)
            {
                return;
            }

            this.Busy.IsPageBusy = true;
            this.PDFButton.Text = "Please Wait...";

            this.ShowLoadingIndicator();

            //File Temp
            Utility.CFileAttachment File = this.SelectedSubmittal.DocumentAttachment;

            // If permission is not granted, the download is skipped and only the button text and
            // indicator are reset below.
            var status = await Permissions.RequestAsync<Permissions.StorageWrite>();

            // request permissions
            if (status == PermissionStatus.Granted)
            {

                //Store setting value so I can set back after
                bool SyncScheduleValue = Settings.SynchronizeOnSchedule();

                //Turn off Synchronization so we don't synchronize data during this download
                Settings.SetSynchronizeOnSchedule(false);

                // The catch below swallows every failure, so the original sync setting is restored
                // after both success and failure.
                try
                {
                    //Download File
                    if (!(await File.DownloadFromAPI(true)))
                    {
                        // Throwing here sends a failed download down the same path as other
                        // errors: the alert is shown and the exception is sent to Raygun.
                        throw new Exception("Failed to download file");
                    }

                    //Show File
                    DependencyServices.IFileUtility oFileUtility = Xamarin.Forms.DependencyService.Get<DependencyServices.IFileUtility>();

                    oFileUtility.OpenFile(File.GetCachedFilePath(), File.MimeType);

                    // This raises change notifications for every property, so bound values are
                    // read again after the download.
                    SelectedSubmittal.TriggerAllPropertiesChanged();

                }
                catch (Exception ExceptionThrown)
                {
                    await DisplayAlert("No File Found", "Please double check your internet connection and verify the file exists in the Portal.", Utility.CPopup.GenericCancel);

                    //Eat the exception if thrown
                    Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                }

                // Synchronization stays off for one more second after the file opens or the error
                // alert is dismissed.
                await Task.Delay(1000);

                //Turn on Synchronization to original value
                Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
            }

            //Back to default button text
            this.Busy.IsPageBusy = false;
            // This is reached whether or not permission was granted.
            this.PDFButton.Text = "Download";
            this.HideLoadingIndicator();
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (this.Busy.IsPageBusy)
            {
                return;
            }

            this.Busy.IsPageBusy = true;

            // Busy stays set while the pop is awaited, so a double tap does not pop twice.
            await Navigation.PopAsync();

            this.Busy.IsPageBusy = false;
        }

        #endregion
    }
}
