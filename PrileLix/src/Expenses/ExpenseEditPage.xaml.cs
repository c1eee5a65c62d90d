/*
 * Edits a single expense: the page binds to itself, copies an expense's values into a type picker,
 * date picker, vendor and amount entries and a description editor, and writes them back to the
 * expense on save before uploading it. A photo can be attached from the library or the camera,
 * previewed, or cleared. Delete uploads a JSON deep copy taken in the constructor, flagged as
 * deleted, so unsaved form edits are not sent. The shared IsPageBusy flag stops handlers from
 * running over each other while one is awaiting. OnAppearing resets that flag when CDevice allows
 * it.
 */
using FFImageLoading.Forms;
using PrileLix.Converters;
using PrileLix.Utility;
using PrileLix.View;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Raygun4Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PrileLix.Expenses.CExpense;

namespace PrileLix.Expenses
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseEditPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through RaisePropertyChanged so that XAML bindings refresh, since
        /// SetupExpenseEditPage makes the page its own BindingContext.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only replacing the whole expense raises a change notification here; edits to its members
        /// do not go through this setter.
        /// </summary>
        public CExpense SelectedExpense
        {
            get
            {
                return selectedExpense;
            }
            set
            {
                selectedExpense = value;
                RaisePropertyChanged("SelectedExpense");
            }
        }
        /// <summary>
        /// Starts as a new CExpense so the parameterless constructor still has an expense whose
        /// type SetDistanceAmountLabel can read.
        /// </summary>
        private CExpense selectedExpense { get; set; } = new CExpense();

        /// <summary>
        /// Filled only by the constructor that takes an expense; the parameterless constructor
        /// leaves it null.
        /// </summary>
        public CExpense OriginalSelectedExpense { get; set; }

        private bool isPhotoRemovable { get; set; }
        public bool IsPhotoRemovable
        {
            get
            {
                return isPhotoRemovable;
            }
            set
            {
                isPhotoRemovable = value;
                RaisePropertyChanged("IsPhotoRemovable");
            }
        }

        /// <summary>
        /// The null check covers the case where no binding has subscribed yet, so raising the event
        /// never fails on a null delegate.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(
                  propertyName));
        }

        /// <summary>
        /// A plain field with no change notification, so the UI is not told when it flips.
        /// </summary>
        public bool IsPageBusy = false;

        /// <summary>
        /// Builds a page for a new expense with the controls left at their XAML defaults.
        /// </summary>
        public ExpenseEditPage()
        {
            SetupExpenseEditPage();
        }

        public ExpenseEditPage(CExpense SelectedExpense)
        {
            // The serialize and deserialize round trip makes an independent copy, so later changes
            // to SelectedExpense do not reach this snapshot.
            OriginalSelectedExpense = JsonConvert.DeserializeObject<CExpense>(JsonConvert.SerializeObject(SelectedExpense));
            // Assigned before SetupExpenseEditPage so that the distance or amount label matches
            // the incoming expense's type.
            this.SelectedExpense = SelectedExpense;

            SetupExpenseEditPage();

            // Finds the picker entry whose text equals the expense type's display text; if IndexOf
            // returns -1, nothing is selected.
            ExpenseTypePicker.SelectedIndex = ExpenseTypePicker.Items.IndexOf(CExpense.GetExpenseTypeText(SelectedExpense.ExpenseType));

            ExpenseDatePicker.Date = SelectedExpense.Date;
            VendorNameEntry.Text = SelectedExpense.Vendor;
            // Formats the amount with the current culture, so a value of 12.5 may show as "12,5"
            // on some devices.
            AmountEntry.Text = selectedExpense.Amount.ToString();
            DescriptionEditor.Text = SelectedExpense.Description;
        }

        private void SetupExpenseEditPage()
        {
            // InitializeComponent must run before any named control is touched, including the
            // picker below.
            InitializeComponent();
            BindingContext = this;

            ExpenseTypePicker.ItemsSource = (System.Collections.IList)CExpenseTypeOption.GetExpenseTypeOptionList();

            SetDistanceAmountLabel(SelectedExpense.ExpenseType);
        }

        /// <summary>
        /// Opens a modal preview of the remote URL when one is set, otherwise of the local file
        /// path.
        /// </summary>
        private async void ViewImage_Tapped(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            if (SelectedExpense.ImageAttachment.ImageURL.Length > 0)
            {
                //We fetch the given attachment for this message from the passed in URL
                await Navigation.PushModalAsync(new PhotoPreviewPage(CUri.ParseUriForWebBrowser(SelectedExpense.ImageAttachment.ImageURL)));
            }
            else
            {
                //We fetch the locally stored attachment for this message from the given path
                await Navigation.PushModalAsync(new PhotoPreviewPage(SelectedExpense.ImageAttachment.ImageFilePath));
            }

            IsPageBusy = false;
        }

        /// <summary>
        /// Clears the attachment and turns off PassInBase64String, so a later save no longer flags
        /// image data for upload.
        /// </summary>
        private void DeleteImage_Tapped(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            SelectedExpense.ImageAttachment.ClearImageData();

            SelectedExpense.PassInBase64String = false;

            IsPageBusy = false;
        }

        /// <summary>
        /// These label taps move focus to the control each label describes.
        /// </summary>
        private void ExpenseTypeLabel_Tapped(object sender, EventArgs e)
        {
            ExpenseTypePicker.Focus();
        }

        private void ExpenseDatePickerLabel_Tapped(object sender, EventArgs e)
        {
            ExpenseDatePicker.Focus();
        }

        private void VendorNameEntryLabel_Tapped(object sender, EventArgs e)
        {
            VendorNameEntry.Focus();
        }

        private void AmountEntryEntryLabel_Tapped(object sender, EventArgs e)
        {
            AmountEntry.Focus();
        }

        /// <summary>
        /// Validates the amount, copies every control into SelectedExpense, uploads it, then
        /// reports the result and returns to the previous page on success.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;
            bool Result = true;

            double d;

            // An empty amount passes the check and is saved as 0. "12.5" parses and continues,
            // while "abc" fails, shows an alert and clears the busy flag.
            if (!string.IsNullOrEmpty(AmountEntry.Text) && !double.TryParse(AmountEntry.Text, out d))
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "The entered amount is not a valid number.", CPopup.GenericCancel);
                IsPageBusy = false;
                return;
            }

            try
            {
                ShowLoadingIndicator();

                // With no type selected (index -1), the expense keeps the type it already had.
                if (ExpenseTypePicker?.SelectedIndex >= 0)
                {
                    SelectedExpense.ExpenseType = ((CExpenseTypeOption)ExpenseTypePicker.SelectedItem).ExpenseType;
                }

                SelectedExpense.Date = ExpenseDatePicker.Date;
                SelectedExpense.Vendor = VendorNameEntry.Text ?? "";
                // Parses with the current culture, the same as the TryParse check above, so text
                // that passed that check converts here.
                SelectedExpense.Amount = Convert.ToDouble(string.IsNullOrEmpty(AmountEntry.Text) ? "0.0" : AmountEntry.Text);
                SelectedExpense.Description = DescriptionEditor.Text ?? "";

                // UploadExpense reports success as a bool, which decides the alert shown below.
                Result = await SelectedExpense.UploadExpense();
            }
            catch (Exception ex)
            {
                // Any exception is sent to Raygun and treated as a failed save.
                RaygunClient.Current.Send(ex);
                Result = false;
            }            

            // Hidden on both success and failure, before any alert is shown.
            HideLoadingIndicator();

            if (Result)
            {
                await DisplayAlert(CPopup.GenericSuccessTitle, "Your expense has been successfully saved!", CPopup.GenericCancel);
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "Something went very wrong while trying to save your expense. Please contact I.T Helpdesk.", CPopup.GenericCancel);
            }

            IsPageBusy = false;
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

        /// <summary>
        /// Confirmation is asked before IsPageBusy is set, so cancelling needs no reset.
        /// </summary>
        private async void DeleteButton_Clicked(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            if (!await DisplayAlert(CPopup.GenericDialogTitle, "Do you really want to delete this expense?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel))
            {
                return;
            }

            IsPageBusy = true;

            // An empty RowKey means the expense was never stored, so the page just closes without
            // uploading.
            if (SelectedExpense.RowKey.Length < 1)
            {
                await Navigation.PopAsync();
                return;
            }

            // The flag is set on the snapshot, not on SelectedExpense, so the stored values are
            // uploaded with the deletion marker and form edits are dropped.
            OriginalSelectedExpense.IsDeleted = true;

            if (await OriginalSelectedExpense.UploadExpense())
            {
                await DisplayAlert(CPopup.GenericSuccessTitle, "Your expense has been successfully deleted!", CPopup.GenericCancel);
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "Something went very wrong while trying to delete your expense. Please contact I.T Helpdesk.", CPopup.GenericCancel);
            }

            IsPageBusy = false;
        }

        /// <summary>
        /// IsPageBusy is left set here, and the push is not awaited; OnAppearing is the place where
        /// the flag is cleared.
        /// </summary>
        private void ProjectSelectionButton_Clicked(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            Navigation.PushModalAsync(new JobListPage(true, true));
        }

        private async void PickPhotoFromLibraryButton_Clicked(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            // Both photo and storage access must be granted; otherwise the handler alerts and
            // clears the busy flag.
            var PhotoPermission = await Permissions.RequestAsync<Permissions.Photos>();
            var StoragePermission = await Permissions.RequestAsync<Permissions.StorageWrite>();

            if (PhotoPermission != PermissionStatus.Granted || StoragePermission != PermissionStatus.Granted)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "App does not have the requested permissions to pick a photo.", CPopup.GenericCancel);
                IsPageBusy = false;
                return;
            }

            ShowLoadingIndicator();

            // Scheduled sync is switched off while the picker is open, and the earlier value is
            // saved so it can be put back.
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);

            try
            {

                MediaFile file = await CrossMedia.Current.PickPhotoAsync(new Plugin.Media.Abstractions.PickMediaOptions()
                {
                    RotateImage = false,
                    PhotoSize = PhotoSize.Small
                });

                if (file != null)
                {
                    // The old attachment's data is cleared before it is replaced by a preview
                    // built from the picked file's path.
                    SelectedExpense.ImageAttachment.ClearImageData();
                    SelectedExpense.Date = DateTime.Today;
                    SelectedExpense.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(file.Path);
                    // PassInBase64String is set only when the expense has a non-empty ImageGUID.
                    if (SelectedExpense.ImageGUID.Length > 0)
                    {
                        SelectedExpense.PassInBase64String = true;
                    }
                    
                }

            }
            catch (Exception ex)
            {
                //Ignore the error, no file was picked
            }            

            // Runs whether or not a photo was picked, because the catch above swallows picker
            // errors.
            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);

            HideLoadingIndicator();

            IsPageBusy = false;
        }

        /// <summary>
        /// Same flow as picking from the library, except that it also needs camera permission and
        /// does not touch the sync setting.
        /// </summary>
        private async void NewPhotoButton_Clicked(object sender, EventArgs e)
        {
            if (IsPageBusy)
            {
                return;
            }

            IsPageBusy = true;

            var PhotoPermission = await Permissions.RequestAsync<Permissions.Photos>();
            var CameraPermission = await Permissions.RequestAsync<Permissions.Camera>();
            var StoragePermission = await Permissions.RequestAsync<Permissions.StorageWrite>();

            if (PhotoPermission != PermissionStatus.Granted || CameraPermission != PermissionStatus.Granted || StoragePermission != PermissionStatus.Granted)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "App does not have the requested permissions to take a photo.", CPopup.GenericCancel);
                IsPageBusy = false;
                return;
            }

            ShowLoadingIndicator();

            try
            {

                // Uses the rear camera and the configured folder, and saves to the album only when
                // the expense-photo caching setting is on.
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions()
                {
                    DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Rear,
                    AllowCropping = false,
                    SaveMetaData = true,
                    Directory = Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME,
                    SaveToAlbum = Settings.GetAreExpensePhotosCached()
                });

                if (file != null)
                {
                    SelectedExpense.Date = DateTime.Today;
                    SelectedExpense.ImageAttachment.ClearImageData();
                    SelectedExpense.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(file.Path);
                    if (SelectedExpense.ImageGUID.Length > 0)
                    {
                        SelectedExpense.PassInBase64String = true;
                    }
                }

            }
            catch (Exception ex)
            {
                //Ignore any exceptions, photo has not been taken
            }                        

            HideLoadingIndicator();

            IsPageBusy = false;
        }

        /// <summary>
        /// The one amount entry holds kilometres for MILEAGE expenses and money for every other
        /// type, so only the label changes.
        /// </summary>
        public void SetDistanceAmountLabel(eExpenseType ExpenseType)
        {

            if (ExpenseType == eExpenseType.MILEAGE)
            {
                DistanceAmountLabel.Text = "Distance (km)";
            }
            else
            {
                DistanceAmountLabel.Text = "Amount";
            }
        }

        /// <summary>
        /// When no item is selected, NOT_SET is passed, which gives the "Amount" label.
        /// </summary>
        private void ExpenseTypePicker_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (ExpenseTypePicker.SelectedItem == null)
            {
                SetDistanceAmountLabel(eExpenseType.NOT_SET);
                return;
            }

            SetDistanceAmountLabel(((CExpenseTypeOption)ExpenseTypePicker.SelectedItem).ExpenseType);
        }

        /// <summary>
        /// When CDevice allows it, the busy flag is cleared on each appearance. Otherwise this
        /// appearance is skipped and the permission is turned back on, so the next appearance
        /// clears the flag.
        /// </summary>
        protected override void OnAppearing()
        {
            if (CDevice.IsOnAppearingAllowedToExecute)
            {

                IsPageBusy = false;
            }
            else
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
            }
        }

    }
}
