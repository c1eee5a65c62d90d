/*
 * Shows a variable item receipt for editing, fills the header controls from it, and manages the
 * photo attachments in its FileAttachmentList. That list is shared state: it is bound to the list
 * view, the camera, library and delete handlers change it, and saving reads it. Busy.IsPageBusy
 * guards every handler, so one action runs at a time. The setup method must run before any named
 * control is touched, because it calls InitializeComponent. A successful save sends attachments to
 * the API, calls the onSaveRecord callback with true and pops the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using Plugin.Media.Abstractions;
using Raygun4Xamarin.Forms;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.VariablePurchaseOrders
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VariableItemReceiptEditPage : ContentPage, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ICommand ViewImageCommand { get; set; }
        public ICommand DeleteImageButtonTappedCommand { get; set; }
        public ICommand JobSelectionLabelTappedCommand { get; set; }

        bool isPhotoRemovable { get; set; }
        /// <summary>
        /// Set to true only by the parameterless constructor; the receipt constructor leaves it
        /// false. The setter raises the change by explicit name, so bindings on IsPhotoRemovable
        /// refresh.
        /// </summary>
        public bool IsPhotoRemovable {
            get { return this.isPhotoRemovable; }
            set {
                this.isPhotoRemovable = value;
                RaisePropertyChanged("IsPhotoRemovable");
            }
        }

        /// <summary>
        /// The event is read once before Invoke, so handlers are only called when at least one is
        /// attached. When no name is passed, the caller's member name is used.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The constructors that take callbacks store them. onSaveRecord is called with true after
        /// a successful save, before the success alert.
        /// </summary>
        System.Action onCancel;
        System.Action<object> onSaveRecord;

        /// <summary>
        /// Chains to the parameterless constructor, so this page edits a new, empty
        /// CVariableItemReceipt with IsPhotoRemovable true.
        /// </summary>
        public VariableItemReceiptEditPage(Action onCancel, Action<object> onSaveRecord)
            : this()
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// Chains to the receipt constructor first, so the controls are filled and attachments
        /// start loading before the callbacks are stored.
        /// </summary>
        public VariableItemReceiptEditPage(CVariableItemReceipt SelectedVariableItemReceipt, Action onCancel, Action<object> onSaveRecord)
            : this(SelectedVariableItemReceipt)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// The receipt constructor replaces this default instance. The parameterless path keeps the
        /// new instance.
        /// </summary>
        CVariableItemReceipt SelectedVariableItemReceipt = new CVariableItemReceipt();
        /// <summary>
        /// Page-wide reentry flag. Each handler returns at once while it is set, and clears it when
        /// done.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        public VariableItemReceiptEditPage()
        {
            IsPhotoRemovable = true;
            SetupVariableItemReceiptEditPage();
        }

        public VariableItemReceiptEditPage(CVariableItemReceipt SelectedVariableItemReceipt)
        {
            // The field is assigned before setup, so the list view binds to this receipt's
            // attachment list and not to the default instance.
            this.SelectedVariableItemReceipt = SelectedVariableItemReceipt;
            this.SetupVariableItemReceiptEditPage();

            JobSelectionLabel.Text = SelectedVariableItemReceipt.Job;
            // FindIndex returns -1 when no option's Category equals the receipt's ItemType, and -1
            // leaves the picker with no selection.
            ItemTypePicker.SelectedIndex = CCommitmentItemTypeOption.GetCommitmentItemTypeOptionList().FindIndex(o => o.Category == SelectedVariableItemReceipt.ItemType);
            CreatedDatePicker.Date = SelectedVariableItemReceipt.Date;
            PurchaseOrderNumberLabel.Text = SelectedVariableItemReceipt.CommitmentNumber;
            TicketNumberLabel.Text = SelectedVariableItemReceipt.ReceiptNumber;
            CompanyNameVendorLabel.Text = SelectedVariableItemReceipt.VendorName;
            // Detail descriptions are joined with ". "; for example, "Gravel" and "Sand" become
            // "Gravel. Sand".
            UnitRateDescriptions.Text = string.Join(". ", SelectedVariableItemReceipt.Details.Select(t => t.Description));
            

            this.Title = "Edit VPO #" + SelectedVariableItemReceipt.CommitmentNumber;

            // Not awaited, because constructors cannot await. The list view is rebound once the
            // load finishes, after the constructor has returned.
            this.GetAttachmentsFromApi();
        }

        private void SetupVariableItemReceiptEditPage()
        {
            InitializeComponent();
            // With the page as its own binding context, the XAML binds directly to these commands,
            // to Busy and to IsPhotoRemovable.
            this.BindingContext = this;

            ViewImageCommand = new Command<CFileAttachment>(HandleViewImage);
            DeleteImageButtonTappedCommand = new Command<CFileAttachment>(HandleImageDeleteButtonTap);
            JobSelectionLabelTappedCommand = new Command(HandleJobLabelTap);
            ItemTypePicker.ItemsSource = CCommitmentItemTypeOption.GetCommitmentItemTypeOptionList();
            // Binds to the current receipt's list. The add handlers and the API load assign it
            // again after they change or reload the list.
            this.VariableItemReceiptListView.ItemsSource = SelectedVariableItemReceipt.FileAttachmentList;
        }

        private async void HandleJobLabelTap()
        {
        }

        /// <summary>
        /// Tapping the label focuses the picker, which opens its selector.
        /// </summary>
        void ItemTypePickerLabel_Tapped(object sender, System.EventArgs e)
        {
            this.ItemTypePicker.Focus();
        }

        void CreatedDatePickerLabel_Tapped(object sender, System.EventArgs e)
        {
            this.CreatedDatePicker.Focus();
        }

        async void HandleViewImage(CFileAttachment SelectedFileAttachment)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            // The busy flag is cleared when the push completes, not when the preview page is
            // closed.
            await this.Navigation.PushModalAsync(new PhotoPreviewPage(SelectedFileAttachment.ImageFilePath));

            Busy.IsPageBusy = false;
        }

        async void HandleImageDeleteButtonTap(CFileAttachment VariableItemReceipt)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            // Removal only changes the local list; the save handler later sends what remains in
            // it.
            SelectedVariableItemReceipt.FileAttachmentList.Remove(VariableItemReceipt);

            Busy.IsPageBusy = false;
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

        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            // The busy flag stays set through the alerts and navigation below, so taps are ignored
            // until the whole flow finishes.
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;
            ShowLoadingIndicator();

            bool successful = true;

            try
            {
                List<CFileAttachment> fileAttachmentsToSave = new List<CFileAttachment>();
                foreach (CFileAttachment attachment in SelectedVariableItemReceipt.FileAttachmentList)
                {
                    // Only attachments whose IsRemovable flag is set go to the API.
                    if (attachment.IsRemovable) { fileAttachmentsToSave.Add(attachment); }
                }

                // When no attachment qualifies, no API call is made and the save counts as
                // successful.
                if (fileAttachmentsToSave.Count > 0)
                {
                    successful = await CFileAttachment.SaveFileAttachmentsToApi(fileAttachmentsToSave);
                }
                else
                {
                    successful = true;
                }
            }
            catch(System.Exception ex)
            {
                // Any exception is reported through Raygun and counts as a failed save, so the
                // error alert is shown.
                RaygunClient.Current.Send(ex);
                successful = false;
            }

            // The indicator is hidden before any alert, so it does not show behind the popup.
            HideLoadingIndicator();
            if (successful)
            {
                onSaveRecord?.Invoke(true);
                await DisplayAlert(CPopup.GenericSuccessTitle, "Your Variable Item Receipt(s) have been successfully saved!", CPopup.GenericCancel);
                await this.Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "Something went very wrong while trying to save your Variable Item Receipt(s). Please contact I.T Helpdesk.", CPopup.GenericCancel);
            }

            Busy.IsPageBusy = false;
        }

        async void PickPhotoFromLibraryButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            // Scheduled sync is turned off while the picker is open. The original value is
            // restored after the try/catch, so it is reset even when picking throws.
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule(); // Set original value
            Settings.SetSynchronizeOnSchedule(false);

            try
            {
                var CrossMedia = Plugin.Media.CrossMedia.Current;
                var options = new PickMediaOptions
                {
                    RotateImage = false,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Full
                };
                List<MediaFile> PickedMediaFile = await CrossMedia.PickPhotosAsync(options);
                // Each photo goes to the front of the list, so the photos appear in reverse pick
                // order, above older attachments.
                foreach (var photo in PickedMediaFile)
                {
                    CFileAttachment NewVariableItemReceipt = new CFileAttachment();
                    NewVariableItemReceipt.CreatedDate = DateTime.Today;
                    NewVariableItemReceipt.ImageFilePath = photo.Path;
                    NewVariableItemReceipt.ImagePreviewImageSource = ImageSource.FromFile(photo.Path);
                    NewVariableItemReceipt.RecordType = CFileAttachment.eRecordType.COMMITMENT_VARIABLE_ITEM_RECEIPT;
                    NewVariableItemReceipt.RecordID = SelectedVariableItemReceipt.ReceiptID;
                    NewVariableItemReceipt.Job = SelectedVariableItemReceipt.Job;
                    NewVariableItemReceipt.DocumentType = CFileAttachment.eDocumentType.REFERENCE;
                    NewVariableItemReceipt.MimeType = DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().GetMimeType(photo.Path);
                    // The file name is a random GUID with a .jpeg extension, whatever MIME type
                    // was found for the file.
                    NewVariableItemReceipt.OriginalFilename = Guid.NewGuid().ToString() + ".jpeg";

                    SelectedVariableItemReceipt.FileAttachmentList.Insert(0, NewVariableItemReceipt);
                    this.VariableItemReceiptListView.ItemsSource = SelectedVariableItemReceipt.FileAttachmentList;
                }
            }
            catch (Exception ex)
            {
            }

            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
            Busy.IsPageBusy = false;
        }

        async void NewPhotoButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            try
            {
                MediaFile CameraMediaFile;

                var CrossMedia = Plugin.Media.CrossMedia.Current;
                // The GUID name is made before the camera opens and is only used when a photo is
                // returned.
                string uniqueFileName = Guid.NewGuid().ToString() + ".jpeg";

                var options = new StoreCameraMediaOptions()
                {
                    DefaultCamera = CameraDevice.Rear,
                    AllowCropping = false,
                    SaveMetaData = true,
                    SaveToAlbum = Settings.GetAreVPOPhotosCached(),
                    Directory = Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME,
                };

                CameraMediaFile = await CrossMedia.TakePhotoAsync(options);

                // TakePhotoAsync returns null when the user cancels the camera, and then nothing
                // is added.
                if (CameraMediaFile != null)
                {
                    CFileAttachment NewVariableItemReceipt = new CFileAttachment();
                    NewVariableItemReceipt.CreatedDate = DateTime.Today;
                    NewVariableItemReceipt.ImageFilePath = CameraMediaFile.Path;
                    NewVariableItemReceipt.ImagePreviewImageSource = ImageSource.FromFile(CameraMediaFile.Path);
                    NewVariableItemReceipt.RecordType = CFileAttachment.eRecordType.COMMITMENT_VARIABLE_ITEM_RECEIPT;
                    NewVariableItemReceipt.RecordID = SelectedVariableItemReceipt.ReceiptID;
                    NewVariableItemReceipt.Job = SelectedVariableItemReceipt.Job;
                    NewVariableItemReceipt.DocumentType = CFileAttachment.eDocumentType.REFERENCE;
                    NewVariableItemReceipt.MimeType = DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().GetMimeType(CameraMediaFile.Path);
                    NewVariableItemReceipt.OriginalFilename = uniqueFileName;

                    SelectedVariableItemReceipt.FileAttachmentList.Insert(0, NewVariableItemReceipt);
                    this.VariableItemReceiptListView.ItemsSource = SelectedVariableItemReceipt.FileAttachmentList;
                }
            }
            catch (Exception ex)
            {
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Loads the receipt's attachments from the API, then binds the list view again to the list
        /// it now holds.
        /// </summary>
        public async void GetAttachmentsFromApi()
        {
            await SelectedVariableItemReceipt.GetAttachmentsFromApi();
            this.VariableItemReceiptListView.ItemsSource = SelectedVariableItemReceipt.FileAttachmentList;
        }

        protected async override void OnAppearing()
        {
            // When the device flag is false, this appearance is skipped and the flag is set, so
            // the next appearance runs the checks.
            if (!CDevice.IsOnAppearingAllowedToExecute)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

            // Clears the busy flag left set by a handler that pushed another page, such as the
            // preview page, so the page accepts taps again on return.
            this.Busy.IsPageBusy = false;

            // With no jobs in local storage, the user is told to synchronize first and the page is
            // popped.
            if (CJob.GetJobListFromStorage().Count == 0)
            {
                await DisplayAlert("Where are my Receipts?", "You don't have any jobs synchronized to your device. Please synchronize at the synchronize page prior to using Variable Item Receipts.", CPopup.GenericCancel);
                await this.Navigation.PopAsync();
            }

        }

    }
}
