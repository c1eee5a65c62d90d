/*
 * Edits one deficiency or NCR record that belongs to the project chosen in settings. The
 * constructors either build a blank record from the stored project or take an existing one. Each
 * then calls SetupDeficiencyEditPage, which sets image previews, pickers and the NCR-only
 * sections, takes a JSON snapshot for change checks and binds the page to itself. Most tap
 * handlers check and set Busy.IsPageBusy so a second tap is ignored while one is running. Saving
 * copies the picker choices onto the model, calls the model's own save, picks a preview image and
 * hands the record to onSaveRecord. OnDisappearing caches the record as an unsaved form unless
 * CacheUnsavedForm was cleared by a save, a delete or a confirmed back navigation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using PrileLix.Contacts;
using PrileLix.CustomControls;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Punchlist
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeficiencyEditPage : BackButtonOverride
    {
        //Properties
        public CProject SelectedProject { get; set; } = new CProject();
        /// <summary>
        /// The record the page is bound to. Save and New replaces it with a clone, so a caller
        /// still holding the old reference keeps the record that was just saved.
        /// </summary>
        public CDeficiency SelectedDeficiency { get; set; } = new CDeficiency();
        /// <summary>
        /// A JSON round-trip copy taken at load and again after Save and New. The back-button
        /// action compares its serialized form with SelectedDeficiency to decide whether to warn
        /// about unsaved changes.
        /// </summary>
        public CDeficiency UnmodifiedDeficiency { get; set; } = new CDeficiency();
        /// <summary>
        /// IsPageBusy is the re-entry guard that handlers check first. IsUserInModal is set before
        /// a selection modal opens, so OnDisappearing keeps the MessagingCenter subscriptions while
        /// that modal is on top.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();
        /// <summary>
        /// Remembers which kind of list, cost codes or companies, was last sent to
        /// GenericSelectionPage.
        /// </summary>
        private CGenericSelectionObject.eGenericSelectionType GenericSelectionType;
        private readonly Action onCancel;
        /// <summary>
        /// Called with the deficiency after a successful save, and after a local-only record is
        /// deleted with its Deleted flag set.
        /// </summary>
        private readonly Action<object> onSaveRecord;
        /// <summary>
        /// The commands are created in SetupDeficiencyEditPage before BindingContext is set to the
        /// page, so the bindings find them already assigned.
        /// </summary>
        public ICommand ImageTappedCommand { get; set; }
        public ICommand DeleteImageButtonTappedCommand { get; set; }
        public ICommand NewAreaItemIconTappedCommand { get; set; }
        public ICommand ContactTappedCommand { get; set; }

        /// <summary>
        /// While true, OnDisappearing writes SelectedDeficiency to settings as an unsaved form. A
        /// successful save, a delete or a confirmed back navigation sets it to false, and the
        /// cached form is then cleared instead.
        /// </summary>
        public bool CacheUnsavedForm = true;
        /// <summary>
        /// Chains to the type constructor, which runs the full setup first. The callbacks are
        /// stored only after setup has finished.
        /// </summary>
        public DeficiencyEditPage(CDeficiency.eDeficiencyType pageType, Action onCancel, Action<object> onSaveRecord) : this(pageType)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// Chains to the existing-record constructor, then stores the callbacks in the same way.
        /// </summary>
        public DeficiencyEditPage(CDeficiency SelectedDeficiency, Action onCancel, Action<object> onSaveRecord) : this(SelectedDeficiency)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// Builds a new record: the project is loaded for the selected job number, and its ids,
        /// identifier flag and area list are copied onto the blank deficiency before setup.
        /// </summary>
        public DeficiencyEditPage(CDeficiency.eDeficiencyType pageType = CDeficiency.eDeficiencyType.DEFICIENCY)
        {
            InitializeComponent();

            SelectedProject = CProject.GetProjectFromStorage(Settings.GetSelectedJobNumber(), true);
            SelectedDeficiency.ProjectID = SelectedProject.ProjectID;
            SelectedDeficiency.ProjectNumber = SelectedProject.ProjectNumber;
            SelectedDeficiency.UseProjectSpecificIdentifier = SelectedProject.UseProjectSpecificIdentifier;
            SelectedDeficiency.AreaList = SelectedProject.Areas;

            //When the DeficiencyType is sent to the constructor it could be NCR, SAFETY, QUALITY, etc. but the edit page should only allow for changing
            //the type between NCR and Deficiency. We need this in case the type needs to be restored to Deficiency while selecting Disposition NCR in the
            //Create Deficiency Page, when using the popup boxes in the top right corner to switch between NCRs and Deficiecies.
            SelectedDeficiency.Type = pageType;
            // Any type other than DEFICIENCY gets the NCR title, so a SAFETY type passed in would
            // also show "NCR Edit".
            Title = pageType == CDeficiency.eDeficiencyType.DEFICIENCY ? "Deficiency Edit" : "NCR Edit";

            SetupDeficiencyEditPage();
        }

        /// <summary>
        /// Uses the given record as it is. The project is still loaded because the cost code and
        /// company lists come from it, but unlike the new-record path nothing is copied onto the
        /// deficiency.
        /// </summary>
        public DeficiencyEditPage(CDeficiency SelectedDeficiency)
        {
            InitializeComponent();

            SelectedProject = CProject.GetProjectFromStorage(Settings.GetSelectedJobNumber(), true);
            this.SelectedDeficiency = SelectedDeficiency;
            Title = SelectedDeficiency.Type == CDeficiency.eDeficiencyType.DEFICIENCY ? "Deficiency Edit" : "NCR Edit";

            SetupDeficiencyEditPage();
        }

        /// <summary>
        /// The commands are created first, then previews, button states and pickers. The snapshot
        /// is taken after all of these, and BindingContext is set last, so the bindings see the
        /// fully prepared page.
        /// </summary>
        private void SetupDeficiencyEditPage()
        {
            //ICommand's set to handle tap events in code-behind rather than in the xaml binding.
            ImageTappedCommand = new Command<CDeficiencyImage>(HandleImageTap);
            DeleteImageButtonTappedCommand = new Command<CDeficiencyImage>(HandleImageDeleteButtonTap);
            NewAreaItemIconTappedCommand = new Command<CArea>(HandleNewAreaItemIconTap);
            ContactTappedCommand = new Command<String>(ContactLabel_Tapped);

            // Preview source priority is URL, then local file, then none. An image with both a URL
            // and a file path shows the URL. Length is read directly, so both strings are expected
            // to be non-null.
            foreach (CDeficiencyImage image in SelectedDeficiency.DeficiencyImageList)
            {
                if (image.ImageAttachment.ImageURL.Length > 0)
                {
                    image.ImageAttachment.ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(image.ImageAttachment.ImageURL));
                }
                else if (image.ImageAttachment.ImageFilePath.Length > 0)
                {
                    image.ImageAttachment.ImagePreviewImageSource = ImageSource.FromFile(image.ImageAttachment.ImageFilePath);
                }
                else
                {
                    image.ImageAttachment.ImagePreviewImageSource = null;
                }
            }

            //Disables the delete button for deficiencies that already have a server ID.
            if (SelectedDeficiency.DeficiencyID > 0)
            {
                // DeleteButton_Clicked also acts only when DeficiencyID is 0, so server records
                // cannot be deleted from here either way.
                DeleteButton.IsEnabled = false;
            }

            DateCreatedLabel.Text = SelectedDeficiency.DateCreated.ToString("yyyy-MM-dd");

            //Hides date created elements when the deficiency is new. Only applies to new deficiencies.
            if (SelectedDeficiency.SQLiteID == 0)
            {
                DateCreatedGrid.IsVisible = false;
                DateCreatedBoxView.IsVisible = false;
            }
            StatusPicker.ItemsSource = CDeficiencyStatusOption.GetStatusOptionList();
            // Selects by matching the status text against the picker items. If nothing matches,
            // IndexOf gives -1 and the picker has no selection; SaveDeficiency then leaves Status
            // unchanged because SelectedItem is null.
            StatusPicker.SelectedIndex = StatusPicker.Items.IndexOf(CDeficiency.GetStatusText(SelectedDeficiency.Status));

            DispositionPicker.ItemsSource = CNCRDispositionOption.GetDispositionOptionList();
            // Same matching as the status picker. A disposition with no matching text leaves the
            // picker unselected and keeps the stored Disposition on save.
            DispositionPicker.SelectedIndex = DispositionPicker.Items.IndexOf(CDeficiency.GetDispositionText(SelectedDeficiency.Disposition));

            // NCRs show the disposition, preventative action, closure and root-cause checkbox
            // sections. The root-cause text section appears only when IsRootCauseAnalysisRequired
            // is set. Every other type hides all of these sections.
            if (SelectedDeficiency.Type == CDeficiency.eDeficiencyType.NCR)
            {
                DispositionBoxView.IsVisible = true;
                DispositionGrid.IsVisible = true;
                PreventativeActionLabel.IsVisible = true;
                PreventativeActionStackLayout.IsVisible = true;
                ClosureLabel.IsVisible = true;
                ClosureGrid.IsVisible = true;
                RootCauseChkBoxView.IsVisible = true;
                RootCauseChkGrid.IsVisible = true;

                if (SelectedDeficiency.IsRootCauseAnalysisRequired)
                {
                    RootCauseTxtLabel.IsVisible = true;
                    RootCauseTxtStackLayout.IsVisible = true;
                }
                else
                {
                    RootCauseTxtLabel.IsVisible = false;
                    RootCauseTxtStackLayout.IsVisible = false;
                }
            }
            else
            {
                DispositionBoxView.IsVisible = false;
                DispositionGrid.IsVisible = false;
                PreventativeActionLabel.IsVisible = false;
                PreventativeActionStackLayout.IsVisible = false;
                ClosureLabel.IsVisible = false;
                ClosureGrid.IsVisible = false;
                RootCauseTxtLabel.IsVisible = false;
                RootCauseTxtStackLayout.IsVisible = false;
                RootCauseChkBoxView.IsVisible = false;
                RootCauseChkGrid.IsVisible = false;
            }

            //Serializes the data when first loaded into this page to check for changes before leaving to prevent data loss.
            UnmodifiedDeficiency = JsonConvert.DeserializeObject<CDeficiency>(JsonConvert.SerializeObject(SelectedDeficiency));

            // The override is installed only when the base page enables it. Otherwise back
            // navigation neither compares against the snapshot nor clears CacheUnsavedForm.
            if (EnableBackButtonOverride)
            {
                //Sets the page's default back Android button. Needed to check for unsaved data in page.
                //No matter how the user tries to back out, g=it will check if they saved or clicked a save button.
                CustomBackButtonAction = async () =>
                {
                    // If the serialized forms are identical, the page pops without asking. If they
                    // differ and the user cancels the dialog, the page stays and CacheUnsavedForm
                    // remains true. In both pop paths the flag is cleared first, so OnDisappearing
                    // removes the cached form.
                    if (JsonConvert.SerializeObject(UnmodifiedDeficiency).Equals(JsonConvert.SerializeObject(SelectedDeficiency)))
                    {
                        CacheUnsavedForm = false;
                        await Navigation.PopAsync();
                    }
                    else if (await DisplayAlert(Settings.GenericDialogTitle, "Are you sure you want to navigate away from " +
                        "this deficiency without saving your changes? Your changes will be lost.", Settings.GenericDialogAccept, Settings.GenericDialogCancel))
                    {
                        CacheUnsavedForm = false;
                        await Navigation.PopAsync();
                    }
                };
            }

            BindingContext = this;
        }

        /// <summary>
        /// FieldName is passed straight to ContactSelectPage. IsPageBusy is reset as soon as the
        /// modal has been pushed, not when it closes, while IsUserInModal stays set.
        /// </summary>
        public async void ContactLabel_Tapped(String FieldName)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            await Navigation.PushModalAsync(new ContactSelectPage(SelectedDeficiency.ProjectNumber, null, FieldName, false, true));

            Busy.IsPageBusy = false;
        }

        //Makes the user wait and tell them something is updating. Loads all the cost codes in the device memory.
        public async void CostCodeLabel_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            GenericSelectionType = CGenericSelectionObject.eGenericSelectionType.CostCode;
            List<CGenericSelectionObject> GenericSelectionList = new List<CGenericSelectionObject>();

            // Sorted by the formatted cost code. Name takes the description and Description takes
            // the raw code, so both appear in the selection list, and the SQLiteID goes in
            // ObjectID.
            foreach (CCostCode CostCode in SelectedProject.CostCodes.OrderBy(t => CCostCode.FormatCostCode(t.CostCode, true)))
            {
                GenericSelectionList.Add(new CGenericSelectionObject
                {
                    Name = CostCode.Description,
                    Description = CostCode.CostCode,
                    ObjectID = CostCode.SQLiteID
                });
            }

            await Navigation.PushModalAsync(new GenericSelectionPage(GenericSelectionList, true, "Select Option"));

            Busy.IsPageBusy = false;
        }

        public async void CompanyLabel_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            GenericSelectionType = CGenericSelectionObject.eGenericSelectionType.Company;
            List<CGenericSelectionObject> GenericSelectionList = new List<CGenericSelectionObject>();

            // Companies have no second line, so Description is empty. The list is sorted by name
            // after it has been built.
            foreach (CCompany Company in SelectedProject.Companies)
            {
                GenericSelectionList.Add(new CGenericSelectionObject
                {
                    Name = Company.CompanyName,
                    Description = "",
                    ObjectID = Company.SQLiteID
                });
            }
            GenericSelectionList = GenericSelectionList.OrderBy(t => t.Name).ToList();

            await Navigation.PushModalAsync(new GenericSelectionPage(GenericSelectionList, true, "Select Option"));

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// The item count is recorded before the modal opens. When the modal disappears and the
        /// count has changed, the list is replaced with a new List holding the same items, so the
        /// area gets a new reference. For example, 3 items grows to 4 after an add, 4 != 3, and a
        /// new list is assigned; with no add, the original list is kept.
        /// </summary>
        public async void HandleNewAreaItemIconTap(CArea ParentArea)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            //The picker shows the new items once the area's list is handed to it again.
            int AreaItemCount = ParentArea.AreaItems.Count;
            NewAreaItemPage NewAreaItemModal = new NewAreaItemPage(ParentArea);
            NewAreaItemModal.Disappearing += (s, e) => { if (ParentArea.AreaItems.Count != AreaItemCount) ParentArea.AreaItems = new List<CAreaItem>(ParentArea.AreaItems); };
            await Navigation.PushModalAsync(NewAreaItemModal);

            Busy.IsPageBusy = false;
        }

        //Can't get the text entries to open when the text item is hit. So instead label clicks set the focus on the entries. I know it's stupid.
        private void HandleAreaLabelTap(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            if(sender != null)
            {
                try
                {
                    ((Picker)((Grid)sender).Children[1]).Focus();
                }
                catch
                {

                }
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// The image is removed from the bound list and then has Delete called on it. Cancelling
        /// the dialog leaves both untouched.
        /// </summary>
        public async void HandleImageDeleteButtonTap(CDeficiencyImage ImageToBeDeleted)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            //Asks the user if they are sure they want to delete. Deletes the photo from the app's storage if they say yes.
            //This photo will still be in the devices default photo gallery.
            if (await DisplayAlert(Settings.GenericDialogTitle, "Are you sure you want to remove this photo? " +
                "It will remain in your phone's photo library.", Settings.GenericDialogAccept, Settings.GenericDialogCancel))
            {
                SelectedDeficiency.DeficiencyImageList.Remove(ImageToBeDeleted);
                ImageToBeDeleted.Delete();
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// An image with DeficiencyImageID 0 has not been uploaded yet, so it opens in the
        /// annotation page by local file path. Uploaded images open in the read-only preview by
        /// URL.
        /// </summary>
        public async void HandleImageTap(CDeficiencyImage ImageTapped)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            if (ImageTapped.DeficiencyImageID == 0)
            {
                //Opens the markup page where users can draw on the photos they take.
                await Navigation.PushModalAsync(new AnnotationPage(ImageTapped.ImageAttachment.ImageFilePath));
            }
            else
            {
                await Navigation.PushModalAsync(new PhotoPreviewPage(ImageTapped.ImageAttachment.ImageURL));
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// These two label handlers only move focus and do not check or set the busy guard.
        /// </summary>
        private void DispositionPickerLabel_Tapped(object sender, EventArgs e)
        {
            DispositionPicker.Focus();
        }

        private void StatusPickerLabel_Tapped(object sender, EventArgs e)
        {
            StatusPicker.Focus();
        }

        //General save function for saving data, including images.
        private bool SaveDeficiency()
        {
            bool DeficiencySaved = false;

            try
            {
                List<CDeficiencyImage> ImagesToBeDeleted = new List<CDeficiencyImage>();

                //Looks for images in the list that already exist in the database. If they exist they they have already been saved and are set to be deleted prior
                //to the save function being called again in this function.
                //We need those images to get the name and Guid we can use to save the deficiency.
                foreach (CDeficiencyImage image in SelectedDeficiency.DeficiencyImageList)
                {
                    // For example, two server images and one new photo: the two server images are
                    // taken out of the list, and only the new photo stays for the model save.
                    if (image.DeficiencyImageID > 0)
                    {
                        ImagesToBeDeleted.Add(image);
                    }
                }
                foreach (CDeficiencyImage image in ImagesToBeDeleted)
                {
                    SelectedDeficiency.DeficiencyImageList.Remove(image);
                }

                //Sets the status and disposition since eDeficiencyStatus is stored as an integer instead of a string and we are using the index of the item selected in the picker.
                if (StatusPicker.SelectedItem != null)
                {
                    SelectedDeficiency.Status = ((CDeficiencyStatusOption)StatusPicker.SelectedItem).Status;
                }
                if (DispositionPicker.SelectedItem != null)
                {
                    SelectedDeficiency.Disposition = ((CNCRDispositionOption)DispositionPicker.SelectedItem).Disposition;
                }

                DeficiencySaved = SelectedDeficiency.SaveDeficiency();

                if (DeficiencySaved && onSaveRecord != null)
                {
                    //Uses the first photo in the list to represent the photo on the table view cell.
                    if (SelectedDeficiency.DeficiencyImageList.Count > 0)
                    {
                        // Preview from the first image left in the list, as a .jpg named by its
                        // GUID inside the folder for this record's SQLiteID. The path is built
                        // after the save call.
                        string path = $"{CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(SelectedDeficiency.SQLiteID)}/{SelectedDeficiency.DeficiencyImageList.First().ImageGUID}.jpg";
                        SelectedDeficiency.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(path);
                    }
                    else if (ImagesToBeDeleted.Count > 0)
                    {
                        // When only server images were in the list, the preview is fetched
                        // remotely using the GUID of the first one removed.
                        SelectedDeficiency.ImageAttachment = CFileAttachment.GetFileAttachmentImageFromAmazon(Settings.PUNCHLIST_PHOTO_URL, ImagesToBeDeleted.First().ImageGUID, 650, 0);
                    }
                    else
                    {
                        SelectedDeficiency.ImageAttachment = CFileAttachment.GetNoImageFileAttachment();
                    }

                    onSaveRecord(SelectedDeficiency);
                }
            }
            catch (Exception)
            {
                DeficiencySaved = false;
            }

            return DeficiencySaved;
        }

        /// <summary>
        /// On success the cache flag is cleared before popping, so OnDisappearing clears the stored
        /// form. On failure the page stays open with the edits intact.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            ShowLoadingIndicator();

            if (SaveDeficiency())
            {
                await DisplayAlert(CPopup.GenericSuccessTitle, "Your " + (SelectedDeficiency.Type == CDeficiency.eDeficiencyType.NCR ? "NCR" : "Deficiency") + " has been saved.", CPopup.GenericCancel);
                CacheUnsavedForm = false;
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "An exception was thrown while saving your " + (SelectedDeficiency.Type == CDeficiency.eDeficiencyType.NCR ? "NCR" : "Deficiency") + ". If this issue persists please contact IT Helpdesk.", CPopup.GenericCancel);
            }

            Busy.IsPageBusy = false;
            HideLoadingIndicator();
        }

        /// <summary>
        /// After a successful save, the same form is reused for a new record built from a clone of
        /// the saved one. On failure it returns early and resets the busy state and the loading
        /// indicator.
        /// </summary>
        private async void SaveAndNewButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            ShowLoadingIndicator();

            if (SaveDeficiency())
            {
                await DisplayAlert(CPopup.GenericSuccessTitle, "Your " + (SelectedDeficiency.Type == CDeficiency.eDeficiencyType.NCR ? "NCR" : "Deficiency") + " has been saved and a duplicate has been created. The data can now be edited for another new record.", CPopup.GenericCancel);
            }
            else
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "An exception was thrown while saving your " + (SelectedDeficiency.Type == CDeficiency.eDeficiencyType.NCR ? "NCR" : "Deficiency") + ". If this issue persists please contact IT Helpdesk.", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                HideLoadingIndicator();
                return;
            }

            // The clone's ids, GUID and images are cleared so the next save creates a new record.
            // Type, project fields, status, disposition and text fields are carried over.
            SelectedDeficiency = (CDeficiency)SelectedDeficiency.Clone();
            SelectedDeficiency.SQLiteID = 0;
            SelectedDeficiency.DeficiencyID = 0;
            SelectedDeficiency.DeficiencyGUID = "";
            SelectedDeficiency.DeficiencyImageList = new System.Collections.ObjectModel.ObservableCollection<CDeficiencyImage>();

            //Serializes the data when it's unmodified since we click away from this page with the
            //BackButtonOverride function. We'll get a false webbrowser alert if that doesn't happen.
            UnmodifiedDeficiency = JsonConvert.DeserializeObject<CDeficiency>(JsonConvert.SerializeObject(SelectedDeficiency));

            //Tells all the bindings the model has changed so it will update the binding in the page view.
            SelectedDeficiency.TriggerAllPropertiesChanged();

            Busy.IsPageBusy = false;
            HideLoadingIndicator();
        }

        //Deletes the deficiency attachment and goes back a page. The only thing left of the deficiency will be the photos in the device's default album.
        private async void DeleteButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            if (await DisplayAlert(Settings.GenericDialogTitle, "Are you sure you want to delete? Photos will remain " +
                "in your phone's photo library but all other details will be lost.", Settings.GenericDialogAccept, Settings.GenericDialogCancel))
            {
                if (SelectedDeficiency.DeficiencyID == 0)
                {
                    // Cleared before leaving so that OnDisappearing removes the cached form
                    // instead of caching the deleted record again.
                    CacheUnsavedForm = false;
                    SelectedDeficiency.DeleteDeficiencyFromStorage(true);

                    if(onSaveRecord != null)
                    {
                        SelectedDeficiency.Deleted = true;
                        onSaveRecord(SelectedDeficiency);
                    }

                    await Navigation.PopAsync();
                }
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// If the user cancels the camera, photo is null and nothing is added. Any exception is
        /// swallowed, and the busy state is reset either way.
        /// </summary>
        private async void NewPhotoButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            ShowLoadingIndicator();

            try
            {
                MediaFile photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    DefaultCamera = CameraDevice.Rear,
                    AllowCropping = false,
                    SaveMetaData = true,
                    SaveToAlbum = Settings.GetArePunchlistPhotosCached(),
                    Directory = Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME
                });

                if (photo != null)
                {
                    // The new image keeps DeficiencyImageID 0. Tapping it therefore opens the
                    // annotation page, and SaveDeficiency keeps it in the list.
                    CDeficiencyImage DeficiencyImageToNotSave = new CDeficiencyImage();
                    DeficiencyImageToNotSave.DateUploaded = DateTime.Today;
                    DeficiencyImageToNotSave.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(photo.Path);
                    SelectedDeficiency.DeficiencyImageList.Add(DeficiencyImageToNotSave);
                }

            }
            catch (Exception)
            {

            }

            Busy.IsPageBusy = false;
            HideLoadingIndicator();
        }

        private async void PickPhotoFromLibraryButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            ShowLoadingIndicator();

            // Scheduled sync is turned off while the library picker is open. It is restored after
            // the try/catch, so the earlier value comes back even if picking throws.
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);

            try
            {
                List<MediaFile> PickedPhotos = await CrossMedia.Current.PickPhotosAsync(new PickMediaOptions
                {
                    RotateImage = false,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Full
                });

                // Several photos can be picked at once. Each becomes its own unsaved image with a
                // local preview.
                foreach (MediaFile photo in PickedPhotos)
                {
                    CDeficiencyImage DeficiencyImageToNotSave = new CDeficiencyImage();
                    DeficiencyImageToNotSave.DateUploaded = DateTime.Today;
                    DeficiencyImageToNotSave.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(photo.Path);
                    SelectedDeficiency.DeficiencyImageList.Add(DeficiencyImageToNotSave);
                }
            }
            catch (Exception)
            {

            }

            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);

            Busy.IsPageBusy = false;
            HideLoadingIndicator();
        }

        /// <summary>
        /// Adds server images whose ImageGUID is not already in the list, so calling it again adds
        /// no duplicates. Errors are caught because the method is async void.
        /// </summary>
        public async void GetDeficiencyImagesFromApi()
        {
            try
            {
                List<CDeficiencyImage> ImageList = await CDeficiencyImage.GetDeficiencyImagesFromApi(SelectedDeficiency);

                foreach (CDeficiencyImage Image in ImageList)
                {
                    if (SelectedDeficiency.DeficiencyImageList.Count(o => o.ImageGUID == Image.ImageGUID) < 1)
                    {
                        SelectedDeficiency.DeficiencyImageList.Add(Image);
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        protected override void OnDisappearing()
        {
            // Subscriptions are kept while a selection modal is open, so the modal's result can
            // still arrive. Otherwise they are removed when the page goes away.
            if (!Busy.IsUserInModal)
            {
                MessagingCenter.Unsubscribe<GenericSelectionPage, CGenericSelectionObject>(this, "GenericSelectionObjectPicked");
                MessagingCenter.Unsubscribe<ContactSelectPage, CContact>(this, "ContactSelected");
            }

            // Runs on every disappearance. It either stores the current record as the unsaved form
            // or clears it, depending on CacheUnsavedForm.
            if (CacheUnsavedForm)
                Settings.SetUnsavedDeficiency(SelectedDeficiency);
            else
                Settings.SetUnsavedDeficiency(null);
        }
    }
}
