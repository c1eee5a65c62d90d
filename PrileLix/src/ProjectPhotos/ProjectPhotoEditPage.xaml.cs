/*
 * Collects one or more project photos, tags them all with one job, category, description and date,
 * and saves or uploads them. The parameterless constructor starts an empty page for new photos,
 * restoring the last job and category from Settings. The other constructor loads one existing
 * photo and fills the controls from it. Camera and library handlers append to ProjectPhotoList,
 * which is the list view's ItemsSource, so the list refreshes itself. The shared Busy.IsPageBusy
 * flag makes each async handler return early while another is running, and every exit path resets
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Raygun4Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.ProjectPhotos
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectPhotoEditPage : ContentPage
    {
        /// <summary>
        /// Callbacks supplied by the opener; onSaveRecord is invoked with true before a save or
        /// delete starts.
        /// </summary>
        private readonly Action onCancel;
        private readonly Action<Object> onSaveRecord;

        public ICommand ViewImageCommand { get; set; }
        public ICommand DeleteImageButtonTappedCommand { get; set; }
        /// <summary>
        /// Gates JobLabel_Tapped. The new-photo constructor always sets it to true; the edit
        /// constructor sets it only for photos with an empty S3GUID.
        /// </summary>
        public bool IsProjectPhotoEditable { get; set; }

        public ProjectPhotoEditPage(Action onCancel, Action<Object> onSaveRecord) : this()
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }
        public ProjectPhotoEditPage(CProjectPhoto SelectedProjectPhoto, Action onCancel, Action<Object> onSaveRecord) : this(SelectedProjectPhoto)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// Photos shown and processed by this page; after a failed save it holds only the photos
        /// that failed.
        /// </summary>
        private ObservableCollection<CProjectPhoto> ProjectPhotoList = new ObservableCollection<CProjectPhoto>();
        public CBusy Busy { get; set; } = new CBusy();

        public ProjectPhotoEditPage()
        {
            InitializeComponent();
            SetupPage();

            IsProjectPhotoEditable = true;

            // The job label is left unchanged while the stored job is still the default
            // placeholder job.
            if (Settings.GetSelectedJobNumber() != CJob.GetDefaultJob().JobNumber)
            {
                JobSelectionLabel.Text = Settings.GetSelectedJobNumber();
            }
            if (Settings.GetLastProjectPhotoCategory() > 0)
            {
                // FindIndex returns -1 when the stored category is not in the option list; the
                // picker treats -1 as no selection.
                CategoryPicker.SelectedIndex = CCategoryOption.GetCategoryOptionList().FindIndex(o => (int)o.Category == Settings.GetLastProjectPhotoCategory());
            }

            BindingContext = this;
        }

        public ProjectPhotoEditPage(CProjectPhoto SelectedProjectPhoto)
        {
            InitializeComponent();
            SetupPage();


            ProjectPhotoList.Add(SelectedProjectPhoto);

            // An empty S3GUID is treated as never uploaded, so only those photos can have their
            // job changed.
            if (SelectedProjectPhoto.S3GUID.Length < 1)
            {
                IsProjectPhotoEditable = true;
            }

            // The label source is picked in order: the photo's own project number, then the stored
            // job, then a placeholder. The placeholder text will fail CJob.IsValidJobNumber at
            // save unless a job is chosen.
            if (!SelectedProjectPhoto.ProjectNumber.Equals("") && !SelectedProjectPhoto.ProjectNumber.Equals(CJob.GetDefaultJob().JobNumber))
            {
                JobSelectionLabel.Text = SelectedProjectPhoto.ProjectNumber;
            }
            else if(!Settings.GetSelectedJobNumber().Equals(CJob.GetDefaultJob().JobNumber))
            {
                JobSelectionLabel.Text = Settings.GetSelectedJobNumber();
            }
            else
            {
                JobSelectionLabel.Text = "--- Select ---";
            }


            // DateTime.MinValue and 1900-01-01 are both treated as no date, so the picker keeps
            // its default in those cases.
            if (SelectedProjectPhoto.DateTaken != DateTime.MinValue && SelectedProjectPhoto.DateTaken != new DateTime(1900, 1, 1))
            {
                PhotoDatePicker.Date = SelectedProjectPhoto.DateTaken;
            }

            CategoryPicker.SelectedIndex = CCategoryOption.GetCategoryOptionList().FindIndex(o => o.Category == SelectedProjectPhoto.Category);


            DescriptionEditor.Text = SelectedProjectPhoto.Description;

            BindingContext = this;
        }

        private void HidePhotoDatePickerViews()
        {
            PhotoDatePickerBoxView.IsVisible = false;
            PhotoDatePickerGrid.IsVisible = false;
        }
        private void ShowPhotoDatePickerViews() 
        {
            PhotoDatePickerBoxView.IsVisible = true;
            PhotoDatePickerGrid.IsVisible = true;
        }
        /// <summary>
        /// Shared by both constructors and must run after InitializeComponent, because the named
        /// controls are only created there.
        /// </summary>
        private void SetupPage()
        {
            ViewImageCommand = new Command<CProjectPhoto>(HandleViewImage);
            DeleteImageButtonTappedCommand = new Command<CProjectPhoto>(HandleImageDeleteButtonTap);

            CategoryPicker.ItemsSource = CCategoryOption.GetCategoryOptionList();

            ProjectPhotosListView.ItemsSource = ProjectPhotoList;

        }

        public void ShowLoadingIndicator()
        {
            this.LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            this.LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
        }

        #region --Control Events--
        private void PhotoDateLabel_Tapped(object sender, EventArgs e)
        {
            PhotoDatePicker.Focus();
        }

        private void CategoryLabel_Tapped(object sender, EventArgs e)
        {
            CategoryPicker.Focus();
        }

        /// <summary>
        /// PushModalAsync completes once the job list is shown, not when it closes, so the busy
        /// flag is released right away. The chosen job reaches the label only through the selection
        /// callback.
        /// </summary>
        private async void JobLabel_Tapped(object sender, EventArgs e)
        {
            if(Busy.IsPageBusy || !IsProjectPhotoEditable)
            {
                return;
            }
            Busy.IsPageBusy = true;
            await Navigation.PushModalAsync(new JobListPage(true, false, async () => {
                await Navigation.PopModalAsync(false);
            }, async (Object item) => {
                CJob SelectedJob = ((CJob)item);
                if(SelectedJob != null)
                {
                    JobSelectionLabel.Text = SelectedJob.JobNumber;
                }
            }));
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// The job, category and photo checks run in that order, and the first failure alerts and
        /// returns with the busy flag cleared. The form values are then copied onto every photo in
        /// the list. Each photo is uploaded or stored locally, and failed photos are kept for a
        /// retry.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;

            bool Success = true;

            if (!CJob.IsValidJobNumber(JobSelectionLabel.Text))
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You have to enter a project to save a project photo.", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return;
            }
            if (CategoryPicker.SelectedItem == null)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You have to enter a category to save a project photo", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return;
            }
            if (ProjectPhotoList.Count < 1)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You have to upload a picture to save a project photo", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return;
            }

            this.onSaveRecord(true);
            this.ShowLoadingIndicator();

            List<CProjectPhoto> ErrorPhotos = new List<CProjectPhoto>();
            int ProcessedCount = 0;
            try
            {
                foreach(CProjectPhoto ProjectPhoto in ProjectPhotoList)
                {
                    bool SaveSuccess = true;
                    // The job is looked up again from storage by the label text for each photo.
                    // ProjectTitle and ProjectNumber both come from that stored record.
                    CJob SelectedJob = CJob.GetJobListFromStorage(false).Find(o => o.JobNumber == JobSelectionLabel.Text);
                    ProjectPhoto.ProjectTitle = SelectedJob.JobName;
                    ProjectPhoto.ProjectNumber = SelectedJob.JobNumber;
                    ProjectPhoto.Category = ((CCategoryOption)CategoryPicker.SelectedItem).Category;
                    ProjectPhoto.Description = DescriptionEditor.Text ?? "";
                    // The date picker value is used only for Daily_Job_Logs, matching the category
                    // handler that shows the picker only then. Every other category is stamped
                    // with today's date.
                    if (((CCategoryOption)CategoryPicker.SelectedItem).Category == CProjectPhoto.eCategory.Daily_Job_Logs)
                    {
                        ProjectPhoto.DateTaken = PhotoDatePicker.Date;
                    }
                    else
                    {
                        ProjectPhoto.DateTaken = DateTime.Today;
                    }

                    // A photo with an S3GUID is uploaded. A photo without one is saved locally
                    // first.
                    if (ProjectPhoto.S3GUID.Length > 0)
                    {
                        SaveSuccess = ((await ProjectPhoto.UploadProjectPhoto()).IsSuccessStatusCode);
                    }
                    else
                    {
                        SaveSuccess = ProjectPhoto.SaveProjectPhoto();
                    }
                    // When syncing new photos is turned off, a new photo is also uploaded right
                    // after the local save. SaveSuccess then reflects only the upload result.
                    if (ProjectPhoto.S3GUID.Length == 0 && !Settings.GetSyncNewProjectPhotos())
                    {
                        SaveSuccess = ((await ProjectPhoto.UploadProjectPhoto()).IsSuccessStatusCode);
                    }
                    if (!SaveSuccess)
                    {
                        Success = false;
                        ErrorPhotos.Add(ProjectPhoto);
                    }
                    ProcessedCount++;
                }
            }
            catch (Exception ex)
            {
                // Everything from the photo that threw onward counts as failed. Example: with five
                // photos and an exception on the third, ProcessedCount is 2, so photos three to
                // five are kept.
                RaygunClient.Current.Send(ex);
                Success = false;
                ErrorPhotos.AddRange(ProjectPhotoList.Skip(ProcessedCount));
            }
            this.HideLoadingIndicator();
            if (Success)
            {
                // Job and category are remembered only after a fully successful save; the
                // new-photo constructor reads them back.
                Settings.SetSelectedJobNumber(JobSelectionLabel.Text);
                Settings.SetLastProjectPhotoCategory((int)((CCategoryOption)CategoryPicker.SelectedItem).Category);

                // The success message depends on whether new photos wait for a manual sync or were
                // already uploaded.
                if (Settings.GetSyncNewProjectPhotos())
                {
                    await DisplayAlert(CPopup.GenericSuccessTitle, $"Your project photo(s) have been successfully saved in the app. Don't forget to Synchronize to send them to the portal. ", CPopup.GenericCancel);
                }
                else
                {
                    await DisplayAlert(CPopup.GenericSuccessTitle, $"Your project photo(s) have been successfully uploaded to the portal. ", CPopup.GenericCancel);
                }
                await Navigation.PopAsync();
            }
            else
            {
                if (((CCategoryOption)CategoryPicker.SelectedItem).Category == CProjectPhoto.eCategory.Daily_Job_Logs)
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, $"Some photos did not save sucessfully. Double check to make sure the Date is within an open job week. If the issue persists please contact I.T Helpdesk.", CPopup.GenericCancel);
                }
                else
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, $"Some photos did not save sucessfully. Please try again, if the issue persists please contact I.T Helpdesk.", CPopup.GenericCancel);
                }
                // The list is rebuilt from only the failed photos, so pressing Save again resends
                // just those.
                ProjectPhotoList.Clear();
                foreach(CProjectPhoto ProjectPhoto in ErrorPhotos)
                {
                    ProjectPhotoList.Add(ProjectPhoto);
                }
            }
            Busy.IsPageBusy = false;
        }

        private async void HandleViewImage(CProjectPhoto ProjectPhoto)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;
            // A photo with a remote URL is previewed from the web. Otherwise the preview opens the
            // local file.
            if (ProjectPhoto.ImageAttachment.ImageURL.Length > 0)
            {
                await Navigation.PushModalAsync(new PhotoPreviewPage(CUri.ParseUriForWebBrowser(ProjectPhoto.ImageAttachment.ImageURL)));
            }
            else
            {
                await Navigation.PushModalAsync(new PhotoPreviewPage(ProjectPhoto.ImageAttachment.ImageFilePath));
            }
            Busy.IsPageBusy = false;
        }
        private async void HandleImageDeleteButtonTap(CProjectPhoto ProjectPhoto)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            // Confirmation is asked before the busy flag is set, so cancelling needs no reset.
            // Removing the item from the ObservableCollection updates the list view.
            if (!await DisplayAlert(CPopup.GenericDialogTitle, "Do you really want to remove this project photo?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel))
            {
                return;
            }

            Busy.IsPageBusy = true;

            ProjectPhotoList.Remove(ProjectPhoto);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// The date picker views are shown only for the Daily_Job_Logs category, since only that
        /// category saves the picked date.
        /// </summary>
        private void CategoryPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(((CCategoryOption)CategoryPicker.SelectedItem).Category == CProjectPhoto.eCategory.Daily_Job_Logs)
            {
                ShowPhotoDatePickerViews();
            }
            else
            {
                HidePhotoDatePickerViews();
            }
        }

        private async void PickPhotoFromLibraryButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;
            // Both permissions must be granted. Otherwise the handler alerts and returns without
            // showing the loading indicator.
            var PhotoPermission = await Permissions.RequestAsync<Permissions.Photos>();
            var StoragePermission = await Permissions.RequestAsync<Permissions.StorageWrite>();
            if (PhotoPermission != PermissionStatus.Granted || StoragePermission != PermissionStatus.Granted)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "App does not have the requested permissions to pick a photo.", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return;
            }
            ShowLoadingIndicator();

            // Scheduled synchronisation is turned off while the picker is open. The saved value is
            // restored after the try block, so it comes back even when picking throws.
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);
            try
            {
                var Photos = await CrossMedia.Current.PickPhotosAsync(new PickMediaOptions() { RotateImage = false, PhotoSize = PhotoSize.Full });
                // Each picked file becomes a new unsaved project photo dated today. Its preview
                // attachment supplies both the image and ImageFilePath.
                foreach (var Photo in Photos)
                {
                    CProjectPhoto ProjectPhoto = new CProjectPhoto();
                    ProjectPhoto.DateTaken = DateTime.Today;
                    ProjectPhoto.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(Photo.Path);
                    ProjectPhoto.ImageFilePath = ProjectPhoto.ImageAttachment.ImageFilePath;
                    ProjectPhotoList.Add(ProjectPhoto);
                }
            }
            catch (Exception ex) { }

            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
            Busy.IsPageBusy = false;
            this.HideLoadingIndicator();
        }

        private async void NewPhotoButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;
            var PhotoPermission = await Permissions.RequestAsync<Permissions.Photos>();
            var CameraPermission = await Permissions.RequestAsync<Permissions.Camera>();
            var StoragePermission = await Permissions.RequestAsync<Permissions.StorageWrite>();
            if (PhotoPermission != PermissionStatus.Granted || CameraPermission != PermissionStatus.Granted || StoragePermission != PermissionStatus.Granted)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "App does not have the requested permissions to take a photo.", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return;
            }
            ShowLoadingIndicator();
            try
            {
                // Photos go to the plugin's photos folder, and the album is written only when
                // project photos are set to be cached. Photo is null when the user cancels, and
                // nothing is added then.
                MediaFile Photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions { Directory = Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME, DefaultCamera = CameraDevice.Rear, AllowCropping = false, SaveMetaData = true, SaveToAlbum = Settings.GetAreProjectPhotosCached() });
                if(Photo != null)
                {
                    CProjectPhoto ProjectPhoto = new CProjectPhoto();
                    ProjectPhoto.DateTaken = DateTime.Today;
                    ProjectPhoto.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(Photo.Path);
                    ProjectPhoto.ImageFilePath = ProjectPhoto.ImageAttachment.ImageFilePath;
                    ProjectPhotoList.Add(ProjectPhoto);
                }
            }
            catch (Exception ex) {}
            Busy.IsPageBusy = false;
            this.HideLoadingIndicator();
        }

        private async void DeleteButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;
            if (!await DisplayAlert(CPopup.GenericDialogTitle, "Are you sure you want to delete these project photo(s)?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel))
            {
                Busy.IsPageBusy = false;
                return;
            }

            bool Success = true;
            this.onSaveRecord(true);
            this.ShowLoadingIndicator();
            // Local records are deleted from storage. Server-only records are marked Deleted and
            // uploaded so the server removes them. Success changes only on an upload, so the first
            // failed upload stops the loop.
            foreach (CProjectPhoto ProjectPhoto in ProjectPhotoList)
            {
                // A photo with no SQLite id and no S3GUID was never stored, and the loop stops at
                // the first one of these.
                if (ProjectPhoto.SQLiteID < 1 && ProjectPhoto.S3GUID.Length == 0)
                {
                    break;
                }
                if(ProjectPhoto.SQLiteID > 0)
                {
                    ProjectPhoto.DeleteProjectPhotoFromStorage();
                }
                else if(ProjectPhoto.S3GUID.Length > 0)
                {
                    ProjectPhoto.Deleted = 1;
                    ProjectPhoto.IsMarkedForSynchronization = true;
                    Success = (await ProjectPhoto.UploadProjectPhoto()).IsSuccessStatusCode;
                }

                if(!Success)
                {
                    break;
                }

            }
            this.HideLoadingIndicator();

            if(Success)
            {
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "Something went wrong while trying to delete your project photo(s). Make sure that you have a stable internet connection and try again. If this issue persists contact IT Helpdesk", CPopup.GenericCancel);

            }
            Busy.IsPageBusy = false;




        }
        #endregion

        /// <summary>
        /// When CDevice.IsOnAppearingAllowedToExecute is false, this appearance is skipped and the
        /// flag is set back to true, so only one appearance is skipped. On later appearances the
        /// busy flag is cleared, and the page closes when no jobs are stored.
        /// </summary>
        protected override async void OnAppearing()
        {
            if (!CDevice.IsOnAppearingAllowedToExecute)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

            Busy.IsPageBusy = false;

            if (CJob.GetJobListFromStorage(false).Count == 0)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please synchronize at the synchronize page prior to using project photos.", CPopup.GenericDialogCancel);
                await Navigation.PopAsync();
            }
        }
    }
}
