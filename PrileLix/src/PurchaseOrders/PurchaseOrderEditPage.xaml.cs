/*
 * Drives a page that creates a purchase order for a job, or edits or deletes an existing one. Each
 * constructor fills SelectedPurchaseOrder and the form controls, then binds the page to itself.
 * The three-argument constructors also keep callbacks that tell the caller about a saved or
 * deleted record. Handlers for job selection, image preview and removal, save and delete share the
 * Busy flag, so a tap that arrives while one of them runs is ignored. Saving checks the job,
 * vendor and amount, copies the form into the order and uploads it. On success it reads the new
 * commitment number, calls the save callback and pops the page.
 */
using PrileLix.Model;
using Newtonsoft.Json;
using Raygun4Xamarin.Forms;
using System;
using System.Net;
using System.Net.Http;
using Xamarin.Forms;

namespace PrileLix.PurchaseOrders
{
    public partial class PurchaseOrderEditPage : ContentPage
    {
        /// <summary>
        /// Callbacks are assigned only by the three-argument constructors; the single-argument
        /// constructors leave them unset. onSaveRecord is invoked after a successful save or
        /// delete.
        /// </summary>
        private readonly Action onCancel;
        private readonly Action<object> onSaveRecord;

        /// <summary>
        /// Only the new-order constructor sets this to true; the edit constructor leaves it false.
        /// </summary>
        public bool IsPhotoRemovable { get; set; }


        /// <summary>
        /// Chains to the single-argument constructor so the controls and order are set up before
        /// the callbacks are stored.
        /// </summary>
        public PurchaseOrderEditPage(CJob Job, Action onCancel, Action<object> onSaveRecord) : this(Job)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        public PurchaseOrderEditPage(CPurchaseOrder PurchaseOrder, Action onCancel, Action<object> onSaveRecord) : this(PurchaseOrder)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// This initializer runs before any constructor body, so a new order starts from an empty
        /// CPurchaseOrder; the edit constructor replaces it with the order passed in.
        /// </summary>
        public CPurchaseOrder SelectedPurchaseOrder { get; set; } = new CPurchaseOrder();
        /// <summary>
        /// Shared guard: each handler that checks it returns at once while it is true, so
        /// overlapping taps don't start a second navigation or upload.
        /// </summary>
        public Utility.CBusy Busy { get; set; } = new Utility.CBusy();


        public PurchaseOrderEditPage(CJob Job)
        {
            InitializeComponent();

            IsPhotoRemovable = true;

            // A job whose number matches the one from CJob.GetDefaultJob is not copied, so the
            // order's job fields keep their defaults and the label keeps its XAML text.
            if (Job.JobNumber != CJob.GetDefaultJob().JobNumber)
            {
                SelectedPurchaseOrder.Job = Job.JobNumber;
                SelectedPurchaseOrder.JobName = Job.JobName;
                JobSelectionLabel.Text = Job.JobNumber;
            }

            Title = "New PO";
            // Bindings then resolve against the page's own properties, such as
            // SelectedPurchaseOrder and Busy.
            BindingContext = this;
        }


        public PurchaseOrderEditPage(CPurchaseOrder PurchaseOrder)
        {
            InitializeComponent();

            SelectedPurchaseOrder = PurchaseOrder;
            JobSelectionLabel.Text = SelectedPurchaseOrder.Job;
            VendorNameEntry.Text = SelectedPurchaseOrder.VendorName;
            PurchaseOrderDatePicker.Date = SelectedPurchaseOrder.CommitmentDate;
            // The amount is shown using the current culture's ToString format, and
            // SaveButton_Clicked parses it back with decimal.TryParse.
            EstimatedAmountEntry.Text = SelectedPurchaseOrder.TotalOriginal.ToString();
            DescriptionEditor.Text = SelectedPurchaseOrder.Description;

            // The commitment number comes from the order, so a number of 4512 gives the title
            // "Edit PO #4512".
            Title = "Edit PO #" + SelectedPurchaseOrder.CommitmentNumber;
            BindingContext = this;
        }

        /// <summary>
        /// These three label handlers only move focus to the input next to the tapped label.
        /// </summary>
        private void VendorNameEntryLabel_Tapped(object sender, EventArgs e)
        {
            VendorNameEntry.Focus();
        }

        private void PurchaseOrderDatePickerLabel_Tapped(object sender, EventArgs e)
        {
            PurchaseOrderDatePicker.Focus();
        }

        private void EstimatedAmountEntryLabel_Tapped(object sender, EventArgs e)
        {
            EstimatedAmountEntry.Focus();
        }

        private async void JobSelectionLabel_Tapped(object sender, EventArgs e)
        {
            // An order that already has a server CommitmentID keeps its job; only new orders can
            // pick one.
            if (SelectedPurchaseOrder.CommitmentID > 0)
            {
                return;
            }

            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;

            // PushModalAsync completes once the list page is shown, not when it closes, so Busy is
            // cleared right after the push. The cancel callback pops the modal without animation,
            // and the select callback copies the chosen job's number and name into the label and
            // the order.
            await Navigation.PushModalAsync(new View.JobListPage(true, false, async () => {
                await Navigation.PopModalAsync(false);
            }, async (object item) => {
                CJob job = (CJob)item;
                if (job != null)
                {
                    JobSelectionLabel.Text = job.JobNumber;
                    SelectedPurchaseOrder.Job = job.JobNumber;
                    SelectedPurchaseOrder.JobName = job.JobName;
                }
            }));

            Busy.IsPageBusy = false;
        }

        private async void ViewImage_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            // A non-empty ImageURL means the image is on the server and is previewed through a
            // browser-ready URI; otherwise the local file path is previewed.
            if (SelectedPurchaseOrder.ImageAttachment.ImageURL.Length > 0)
            {
                await Navigation.PushModalAsync(new View.PhotoPreviewPage(Utility.CUri.ParseUriForWebBrowser(SelectedPurchaseOrder.ImageAttachment.ImageURL)));
            }
            else
            {
                await Navigation.PushModalAsync(new View.PhotoPreviewPage(SelectedPurchaseOrder.ImageAttachment.ImageFilePath));
            }

            Busy.IsPageBusy = false;
        }

        private void DeleteImage_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            
            Busy.IsPageBusy = true;

            // Clears both the order's own path and the attachment's image data, so neither a local
            // file nor an attachment stays linked to the order.
            SelectedPurchaseOrder.ImageFilePath = "";
            SelectedPurchaseOrder.ImageAttachment.ClearImageData();

            Busy.IsPageBusy = false;
        }

        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            var UploadRecord = new HttpResponseMessage();
            bool Success = false;

            // A null control counts as empty text. The job number must pass CJob.IsValidJobNumber
            // and the vendor must contain a non-whitespace character.
            if (CJob.IsValidJobNumber(JobSelectionLabel?.Text ?? "") && !String.IsNullOrWhiteSpace(VendorNameEntry?.Text ?? "") )
            {
                // Check if amount is valid number
                decimal d;
                // Blank or non-numeric text such as "abc" fails to parse; the alert is shown and
                // Busy is released before the early return.
                if (!decimal.TryParse(EstimatedAmountEntry?.Text ?? "", out d))
                {
                    await DisplayAlert(Utility.CPopup.GenericErrorTitle, "The entered amount is not a valid number.", Utility.CPopup.GenericCancel);
                    Busy.IsPageBusy = false;
                    return;
                }

                try
                {
                    // The indicator is hidden in finally, so it goes away even when the upload
                    // throws.
                    ShowLoadingIndicator();
                    SelectedPurchaseOrder.Job = JobSelectionLabel.Text;
                    SelectedPurchaseOrder.VendorName = VendorNameEntry.Text;
                    // Falls back to today's date if the picker is null.
                    SelectedPurchaseOrder.CommitmentDate = PurchaseOrderDatePicker?.Date ?? DateTime.Now.Date;
                    SelectedPurchaseOrder.TotalOriginal = Convert.ToDecimal(EstimatedAmountEntry.Text);
                    SelectedPurchaseOrder.Description = DescriptionEditor.Text ?? "";


                    // The same upload call serves create, update and delete; DeleteButton_Clicked
                    // marks deletion with IsDeleted before calling it.
                    UploadRecord = await SelectedPurchaseOrder.UploadPurchaseOrder();
                    // Success depends only on the status code; an exception in this block sends
                    // the error to RaygunClient and leaves Success false.
                    Success = UploadRecord.IsSuccessStatusCode;
                }
                catch (Exception Err)
                {
                    RaygunClient.Current.Send(Err);
                    Success = false;
                }
                finally
                {
                    HideLoadingIndicator();
                }

                try
                {
                    if (Success)
                    {
                        // Stores the saved order's job number through
                        // Settings.SetSelectedJobNumber.
                        Settings.SetSelectedJobNumber(JobSelectionLabel.Text);

                        // Get the commitment number returned from the upload and set it so we save it as Synced
                        if (SelectedPurchaseOrder.CommitmentID == 0)
                        {
                            // The anonymous type gives DeserializeAnonymousType a template, so
                            // only a string Message property is read from the response body.
                            var JsonDefinition = new { Message = ""};
                            var ReturnValue = JsonConvert.DeserializeAnonymousType(await UploadRecord.Content.ReadAsStringAsync(), JsonDefinition);
                            // Only leading and trailing double quotes are removed: a Message of
                            // "\"4512\"" becomes 4512.
                            SelectedPurchaseOrder.CommitmentNumber = ReturnValue.Message.Trim('\"');

                            await DisplayAlert(Utility.CPopup.GenericSuccessTitle, $"Your purchase order has been successfully saved! \n\nYour commitment number is: \n\n{SelectedPurchaseOrder.CommitmentNumber}", Utility.CPopup.GenericCancel);
                        }
                        else
                        {
                            await DisplayAlert(Utility.CPopup.GenericSuccessTitle, "Your purchase order has been successfully saved!", Utility.CPopup.GenericCancel);
                        }
                        
                        // The caller's callback gets the updated order before the page is popped.
                        onSaveRecord.Invoke(SelectedPurchaseOrder);
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        string AppendedMessage = "";

                        // The listed codes get a fixed connection message; any other failure code
                        // appends the raw response body to the alert.
                        switch (UploadRecord.StatusCode)
                        {
                            // GATEWAY TIMEOUT / BAD GATEWAY 
                            // We return 502 to the app when we have a connection from cell -> web app, but web app -> API fails
                            case HttpStatusCode.BadRequest:
                            case HttpStatusCode.Forbidden:
                            case HttpStatusCode.GatewayTimeout:
                            case HttpStatusCode.ServiceUnavailable:
                            case HttpStatusCode.BadGateway:
                                AppendedMessage = "Reason: Poor cellular connection with Stonebridge API.";
                                break;

                            default:
                                AppendedMessage = await UploadRecord.Content.ReadAsStringAsync();
                                break;
                        }

                        await DisplayAlert(Utility.CPopup.GenericErrorTitle, "Something went wrong while trying to save your purchase order. Please contact I.T Helpdesk. " + AppendedMessage, Utility.CPopup.GenericCancel);
                    }
                }
                catch (Exception Err)
                {
                    // Catches failures while handling the response, such as JSON parsing, the
                    // alerts, the callback or navigation, and shows a generic error.
                    RaygunClient.Current.Send(Err);
                    await DisplayAlert(Utility.CPopup.GenericErrorTitle, "Something went wrong while trying to save your purchase order. Please contact I.T Helpdesk.", Utility.CPopup.GenericCancel);
                }
            }
            else
            {
                await DisplayAlert(Utility.CPopup.GenericErrorTitle, "You need both a job and a vendor to save a purchase order.", Utility.CPopup.GenericCancel);
            }
            
            // Reached on every path of this handler except the invalid-amount return, which
            // releases Busy itself.
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Visibility and animation are toggled together; the save and delete paths call this pair
        /// around their uploads.
        /// </summary>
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

        private async void DeleteButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            // The confirmation runs before Busy is set; cancelling returns without changing
            // anything.
            if (!await DisplayAlert(Utility.CPopup.GenericDialogTitle, "Do you really want to delete this purchase order", Utility.CPopup.GenericDialogAccept, Utility.CPopup.GenericDialogCancel))
            {
                return;
            }

            Busy.IsPageBusy = true;

            // An order with no server ID has never been uploaded, so the page just closes and no
            // request is sent.
            if (SelectedPurchaseOrder.CommitmentID < 1)
            {
                await Navigation.PopAsync();
                return;
            }
            
            // Deletion is sent as a normal upload with this flag set.
            SelectedPurchaseOrder.IsDeleted = true;

            ShowLoadingIndicator();
            bool IsSuccess = (await SelectedPurchaseOrder.UploadPurchaseOrder()).IsSuccessStatusCode;
            HideLoadingIndicator();

            if (IsSuccess)
            {
                await DisplayAlert(Utility.CPopup.GenericSuccessTitle, "Your purchase order has been successfully deleted.", Utility.CPopup.GenericCancel);

                // The save callback also reports deletions, with IsDeleted already true on the
                // order.
                onSaveRecord.Invoke(SelectedPurchaseOrder);
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(Utility.CPopup.GenericErrorTitle, "Failed to delete your purchase order. Please ensure that you have a stable internet connection and try again. If issue persists, contact IT Helpdesk", Utility.CPopup.GenericCancel);
            }

            Busy.IsPageBusy = false;
        }

        private async void PickPhotoFromLibraryButton_Clicked(object sender, EventArgs e)
        {
            // Disabling the button blocks repeat taps while the picker is open; finally re-enables
            // it.
            PickPhotoFromLibraryButton.IsEnabled = false;

            // Our device has a tendency to crash anytime we pick up the camera view an image from our gallery
            // This is a patch to just avoid the synchronization after that trigger. It was previously set at the app launch
            // but that could break some things so we will just disable it momentarily
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);

            try
            {
                var mediaFile = await Plugin.Media.CrossMedia.Current.PickPhotoAsync(
                    new Plugin.Media.Abstractions.PickMediaOptions()
                    {
                        RotateImage = false,
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Full,
                    });

                // Take the photo from the media plugin and derive the PrileLix image preview and image file path
                SelectedPurchaseOrder.CommitmentDate = DateTime.Today;
                // The attachment is built from the picked file's path, and its ImageFilePath is
                // copied onto the order. Any exception in these steps is swallowed by the empty
                // catch.
                SelectedPurchaseOrder.ImageAttachment = Utility.CFileAttachment.GetFileAttachmentPreviewFromFilePath(mediaFile.Path);
                SelectedPurchaseOrder.ImageFilePath = SelectedPurchaseOrder.ImageAttachment.ImageFilePath;
            }
            catch(Exception)
            {

            }
            finally
            {
                // Set this back to whatever the value previously was
                Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
                PickPhotoFromLibraryButton.IsEnabled = true;
            }
        }

        private async void NewPhotoButton_Clicked(object sender, EventArgs e)
        {
            NewPhotoButton.IsEnabled = false;

            try
            {
                // Photos go into the folder named by Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME, and
                // whether they are also saved to the album follows
                // Settings.GetArePurchaseOrderPhotosCached.
                var mediaFile = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions()
                {
                    DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Rear,
                    AllowCropping = false,
                    Directory = Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME,
                    SaveMetaData = true,
                    SaveToAlbum = Settings.GetArePurchaseOrderPhotosCached()
                });

                // A null result leaves the order's date and image unchanged.
                if(mediaFile != null)
                {
                    // Take the photo from the media plugin and derive the PrileLix image preview and image file path
                    SelectedPurchaseOrder.CommitmentDate = DateTime.Today;
                    SelectedPurchaseOrder.ImageAttachment = Utility.CFileAttachment.GetFileAttachmentPreviewFromFilePath(mediaFile.Path);
                    SelectedPurchaseOrder.ImageFilePath = SelectedPurchaseOrder.ImageAttachment.ImageFilePath;
                }
            }
            catch(Exception)
            {
                
            }

            // The empty catch swallows every exception, so this line still runs after a failed
            // capture.
            NewPhotoButton.IsEnabled = true;
        }

        protected override async void OnAppearing()
        {
            // When the flag is false, this call only sets it back to true and returns, so just one
            // appearance is skipped.
            if(!Utility.CDevice.IsOnAppearingAllowedToExecute)
            {
                Utility.CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

            // Clears Busy each time the page reappears after that check.
            Busy.IsPageBusy = false;

            // With no jobs in storage the page shows an alert and closes.
            if(CJob.GetJobListFromStorage(false).Count == 0)
            {
                await DisplayAlert(Utility.CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please synchronize at the synchronize page prior to using purchase orders.", Utility.CPopup.GenericCancel);
                await Navigation.PopAsync();
            }
        }
    }
}
