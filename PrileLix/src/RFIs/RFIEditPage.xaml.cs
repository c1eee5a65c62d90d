/*
 * Drives a page for creating or editing one RFI: the constructors pick the record and start
 * SetupPage, which checks the job, fills the pickers, fetches file lists for saved records and
 * then binds the page to itself. Edits go into SelectedRFI, which the bindings read, while child
 * pages for contacts, drawings and specifications send their selections back through
 * MessagingCenter messages subscribed in OnAppearing. The Busy object is shared state: IsPageBusy
 * blocks overlapping taps, and IsUserInModal keeps the subscriptions alive while a modal child
 * page is open. After a list changes, the Refresh methods swap in copied lists and raise change
 * notifications so the page redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using FFImageLoading;
using PrileLix.Contacts;
using PrileLix.Drawings;
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Specifications;
using PrileLix.Utility;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.RFIs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RFIEditPage : ContentPage
    {
        /// <summary>
        /// Callbacks stored by the callback-taking constructors; the other constructors leave them
        /// null.
        /// </summary>
        private readonly Action onCancel;
        private readonly Action<object> onSaveRecord;

        /// <summary>
        /// Record being edited: the parameterless constructor starts from this fresh instance,
        /// while the CRFI-taking constructors replace it with the caller's object, which SetupPage
        /// and the handlers then change in place.
        /// </summary>
        public CRFI SelectedRFI { get; set; } = new CRFI();
        /// <summary>
        /// Job record matching SelectedRFI.Job, looked up at the end of SetupPage; until then, and
        /// when no stored job matches, it is an empty CJob.
        /// </summary>
        public CJob Job { get; set; } = new CJob();

        public ICommand ContactTappedCommand { get; set; }

        /// <summary>
        /// Shared guard state for the handlers below: IsPageBusy stops a second tap while one is
        /// running, IsUserInModal tells the lifecycle methods a child modal is open.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        /// <summary>
        /// Chains to the parameterless constructor, so the RFI takes its job from settings and
        /// SetupPage has already started before the callbacks are stored.
        /// </summary>
        public RFIEditPage(Action onCancel, Action<object> onSaveRecord)
            :this()
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        /// <summary>
        /// Chains with DownloadPDF set to false, so this path never starts a PDF download.
        /// </summary>
        public RFIEditPage(CRFI InputRFI, Action onCancel, Action<object> onSaveRecord)
            :this(InputRFI, false)
        {
            this.onCancel = onCancel;
            this.onSaveRecord = onSaveRecord;
        }

        public RFIEditPage()
        {
            InitializeComponent();

            // The command hands its string parameter to ContactLabel_Tapped as the FieldName that
            // later decides which contact fields get filled.
            ContactTappedCommand = new Command<string>(ContactLabel_Tapped);

            // A new RFI takes the saved job selection; an empty value makes SetupPage show an
            // alert and leave the page.
            SelectedRFI.Job = Settings.GetSelectedJobNumber();

            // SetupPage is async void: it runs up to its first await here and finishes after the
            // constructor returns, so nothing after this call can count on loaded data.
            SetupPage();

        }

        public RFIEditPage(CRFI InputRFI, bool DownloadPDF = false)
        {
            InitializeComponent();

            ContactTappedCommand = new Command<string>(ContactLabel_Tapped);
            
            SelectedRFI = InputRFI;

            SetupPage(DownloadPDF);

        }

        /// <summary>
        /// Loads in a fixed order: job check, pickers, title and locks, file fetches for saved
        /// records, job lookup, then binding and the optional PDF download. BindingContext is set
        /// last so the bindings first read a fully populated record.
        /// </summary>
        async void SetupPage(bool DownloadPDF = false)
        {
            if(SelectedRFI.Job.Length < 1)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "Select a Job on the RFI List page first.", CPopup.GenericCancel);
                // Popping returns the user to the previous page, and the return stops all loading
                // for a record with no job.
                await Navigation.PopAsync();
                return;
            }

            ShowLoadingIndicator();
                        
            TypePicker.ItemsSource = CRFITypeOption.GetRFITypeOptionList();
            // IndexOf gives -1 when no picker text matches the stored value, which leaves the
            // picker with nothing selected; status and priority are matched on friendly text, so
            // the option lists must use the same wording.
            TypePicker.SelectedIndex = TypePicker.Items.IndexOf(SelectedRFI.Type.ToString());

            StatusPicker.ItemsSource = CRFIStatusOption.GetRFIStatusOptionList();
            StatusPicker.SelectedIndex = StatusPicker.Items.IndexOf(CRFI.GetStatusText(SelectedRFI.Status, false));

            PriorityPicker.ItemsSource = CRFIPriorityOption.GetRFIPriorityOptionList();
            PriorityPicker.SelectedIndex = PriorityPicker.Items.IndexOf(CFunctions.ConvertEnumToFriendlyText(SelectedRFI.Urgency.ToString()));

            // A null or zero RFIID marks an unsaved record.
            if (SelectedRFI.RFIID.GetValueOrDefault() == 0)
            {
                Title = $"New RFI";
            }
            else
            {
                Title = $"Edit RFI #{SelectedRFI.RFINumber}";
                // For saved RFIs the type and pre-construction flag are locked, and the checkbox
                // is greyed to show it.
                this.TypePicker.IsEnabled = false;
                this.PreConstructionCheckBox.IsEnabled = false;
                this.PreConstructionCheckBox.Color = Color.FromHex("AFAFAF");
            }

            if (SelectedRFI.RFIID.GetValueOrDefault() > 0)
            {
                // One request returns both kinds of RFI files, each written to local storage and
                // limited to five seconds; they are then split by document type, so a file of any
                // other type is not kept on the record.
                var Attachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria()
                {
                    RecordType = CFileAttachment.eRecordType.RFI,
                    Job = SelectedRFI.Job,
                    RecordID = SelectedRFI.RFIID.Value,
                    WriteToSQLite = true,
                    TimeoutLimit = TimeSpan.FromSeconds(5)
                });

                SelectedRFI.AttachmentFiles = Attachments.Where(t => t.DocumentType == CFileAttachment.eDocumentType.ATTACHMENT).ToList();
                SelectedRFI.ReferenceFiles = Attachments.Where(t => t.DocumentType == CFileAttachment.eDocumentType.REFERENCE).ToList();

                if(SelectedRFI.Answers.Count > 0)
                {
                    // All answer files come back in one batched request keyed by answer IDs; each
                    // answer then takes the first file whose RecordID matches, or an empty
                    // CFileAttachment. For example, answers 7 and 9 with a file only for 7 give
                    // answer 9 an empty attachment, not null.
                    var AnswerFiles = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria()
                    {
                        RecordType = CFileAttachment.eRecordType.RFI_ANSWER,
                        DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                        Job = SelectedRFI.Job,
                        RecordIDs = SelectedRFI.Answers.Select(t=>t.AnswerID.Value).ToList(),
                        WriteToSQLite = true,
                        TimeoutLimit = TimeSpan.FromSeconds(5)
                    });

                    SelectedRFI.Answers.ForEach(t =>
                    {
                        t.DocumentAttachment = AnswerFiles.Where(x => x.RecordID == t.AnswerID).FirstOrDefault() ?? new CFileAttachment();
                    });
                }

                if (SelectedRFI.RelatedSpecs.Count > 0)
                {
                    // Same batching for specification sections, keyed by SectionID, with an empty
                    // attachment where no file matches.
                    var SpecFiles = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria()
                    {
                        RecordType = CFileAttachment.eRecordType.SPEC_SECTION,
                        DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                        Job = SelectedRFI.Job,
                        RecordIDs = SelectedRFI.RelatedSpecs.Select(t => t.SectionID.Value).ToList(),
                        WriteToSQLite = true,
                        TimeoutLimit = TimeSpan.FromSeconds(5)
                    });

                    SelectedRFI.RelatedSpecs.ForEach(t =>
                    {
                        t.DocumentAttachment = SpecFiles.Where(x => x.RecordID == t.SectionID).FirstOrDefault() ?? new CFileAttachment();
                    });
                }

                if (SelectedRFI.RelatedDrawings.Count > 0)
                {
                    // Drawings are keyed by RevisionID and use REFERENCE files, which land in
                    // ImageAttachment rather than DocumentAttachment.
                    var DwgFiles = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria()
                    {
                        RecordType = CFileAttachment.eRecordType.DRAWING,
                        DocumentType = CFileAttachment.eDocumentType.REFERENCE,
                        Job = SelectedRFI.Job,
                        RecordIDs = SelectedRFI.RelatedDrawings.Select(t => t.RevisionID.Value).ToList(),
                        WriteToSQLite = true,
                        TimeoutLimit = TimeSpan.FromSeconds(5)
                    });

                    SelectedRFI.RelatedDrawings.ForEach(t =>
                    {
                        t.ImageAttachment = DwgFiles.Where(x => x.RecordID == t.RevisionID).FirstOrDefault() ?? new CFileAttachment();
                    });
                }
            }

            // DefaultIfEmpty supplies an empty CJob when no stored job has this number, so Job is
            // not null afterwards; with several matches the first one wins.
            Job = CJob.GetJobListFromStorage(false).Where(t => t.JobNumber == SelectedRFI.Job).DefaultIfEmpty(new CJob()).FirstOrDefault();

            HideLoadingIndicator();

            BindingContext = this;

            if(DownloadPDF)
            {
                // Runs only after binding, so the download starts on a fully set-up page.
                DownloadPDFCacheFile();
            }
        }
        
        // Do not change the modal pattern listed below without checking code of all child pages modals.

        protected override void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            // Raising change notifications on the record and on every child item makes the page
            // show values changed elsewhere while it was hidden.
            SelectedRFI.TriggerAllPropertiesChanged();
            SelectedRFI.Answers.ForEach(t => { t.TriggerAllPropertiesChanged(); });
            SelectedRFI.RelatedDrawings.ForEach(t => { t.TriggerAllPropertiesChanged(); });
            SelectedRFI.RelatedSpecs.ForEach(t => { t.TriggerAllPropertiesChanged(); });
            SelectedRFI.AttachmentFiles.ForEach(t => { t.TriggerAllPropertiesChanged(); });
            SelectedRFI.ReferenceFiles.ForEach(t => { t.TriggerAllPropertiesChanged(); });

            // When returning from a modal child, the handlers registered before it opened are
            // still live because OnDisappearing kept them, so subscribing is skipped and the flag
            // is cleared; otherwise each handler is registered fresh.
            if (!Busy.IsUserInModal)
            {
                MessagingCenter.Subscribe<ContactSelectPage, CContact>(this, "ContactSelected", (Sender, SelectedContact) =>
                {
                    // FieldName picks which group of RFI fields the contact fills: AssignedTo and
                    // ReceivedFrom copy contact and company IDs and names, CreatedBy copies the
                    // name and ExternalID as employee number; any other value changes nothing but
                    // still raises notifications.
                    if (SelectedContact.FieldName == "AssignedTo")
                    {
                        SelectedRFI.AssignedToContactID = SelectedContact.ContactID;
                        SelectedRFI.AssignedToContactName = SelectedContact.FullName;
                        SelectedRFI.AssignedToCompanyID = SelectedContact.CompanyID;
                        SelectedRFI.AssignedToCompanyName = SelectedContact.CompanyName;
                    }
                    if (SelectedContact.FieldName == "ReceivedFrom")
                    {
                        SelectedRFI.ReceivedFromContactID = SelectedContact.ContactID;
                        SelectedRFI.ReceivedFromContactName = SelectedContact.FullName;
                        SelectedRFI.ReceivedFromCompanyID = SelectedContact.CompanyID;
                        SelectedRFI.ReceivedFromCompanyName = SelectedContact.CompanyName;
                    }
                    if (SelectedContact.FieldName == "CreatedBy")
                    {
                        SelectedRFI.CreatedByName = SelectedContact.FullName;
                        SelectedRFI.CreatedByEmpNo = SelectedContact.ExternalID;
                    }

                    SelectedRFI.TriggerAllPropertiesChanged();
                });
                MessagingCenter.Subscribe<DrawingListPage, CDrawingRevision>(this, "DrawingSelected", (Sender, SelectedDrawing) =>
                {
                    if (SelectedDrawing != null)
                    {
                        // A null selection is ignored; picking the same drawing twice adds it
                        // twice, as nothing here checks for duplicates.
                        SelectedRFI.RelatedDrawings.Add(SelectedDrawing);
                        RefreshDrawingsUI();
                    }
                });
                MessagingCenter.Subscribe<SpecificationListPage, CSpecSection>(this, "SpecificationSelected", (Sender, SelectedSpecification) =>
                {
                    if (SelectedSpecification != null)
                    {
                        // Same handling as drawings: null is ignored and the list is copied
                        // afterwards.
                        SelectedRFI.RelatedSpecs.Add(SelectedSpecification);
                        RefreshSpecificationsUI();
                    }
                });
            }
            else { this.Busy.IsUserInModal = false; }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Unsubscribing only when no modal is open keeps the handlers alive while a child page
            // is pushed, so its selection message still reaches this page; a plain navigation away
            // removes them so the next OnAppearing does not register them twice.
            if (!Busy.IsUserInModal)
            {
                MessagingCenter.Unsubscribe<ContactSelectPage, CContact>(this, "ContactSelected");
                MessagingCenter.Unsubscribe<DrawingListPage, CDrawingRevision>(this, "DrawingSelected");
                MessagingCenter.Unsubscribe<SpecificationListPage, CSpecSection>(this, "SpecificationSelected");
            }
        }
        
        /// <summary>
        /// The indicator is shown only while SetupPage fetches data and hidden again before
        /// binding.
        /// </summary>
        public void ShowLoadingIndicator()
        {
            this.LoadingIndicator.IsVisible = true;
            this.LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            this.LoadingIndicator.IsVisible = false;
            this.LoadingIndicator.IsRunning = false;
        }
        
        private void RefreshFilesUI()
        {
            // Serializing and deserializing builds deep copies in new lists, so both properties
            // get new list references before notifications are raised; the copies carry only what
            // JSON.NET serializes, and item references taken before the refresh no longer point
            // into the record.
            var ReferenceFiles = JsonConvert.DeserializeObject<List<CFileAttachment>>(JsonConvert.SerializeObject(this.SelectedRFI.ReferenceFiles));
            var AttachmentFiles = JsonConvert.DeserializeObject<List<CFileAttachment>>(JsonConvert.SerializeObject(this.SelectedRFI.AttachmentFiles));
            this.SelectedRFI.ReferenceFiles = ReferenceFiles;
            this.SelectedRFI.AttachmentFiles = AttachmentFiles;
            this.SelectedRFI.TriggerAllPropertiesChanged();
        }

        private void RefreshDrawingsUI()
        {
            // Same copy-and-replace as RefreshFilesUI, used after a drawing is added or flagged
            // deleted.
            var RelatedDrawings = JsonConvert.DeserializeObject<List<CDrawingRevision>>(JsonConvert.SerializeObject(this.SelectedRFI.RelatedDrawings));
            this.SelectedRFI.RelatedDrawings = RelatedDrawings;
            this.SelectedRFI.TriggerAllPropertiesChanged();
        }

        private void RefreshSpecificationsUI()
        {
            // Same copy-and-replace for specification sections after one is added or flagged
            // deleted.
            var RelatedSpecs = JsonConvert.DeserializeObject<List<CSpecSection>>(JsonConvert.SerializeObject(this.SelectedRFI.RelatedSpecs));
            this.SelectedRFI.RelatedSpecs = RelatedSpecs;
            this.SelectedRFI.TriggerAllPropertiesChanged();
        }

        

        /// <summary>
        /// IsUserInModal is set before the push so OnDisappearing keeps the ContactSelected
        /// subscription; PushModalAsync completes once the modal is shown, so IsPageBusy clears
        /// while the picker is still open.
        /// </summary>
        public async void ContactLabel_Tapped(string FieldName)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;
            this.Busy.IsUserInModal = true;
            await this.Navigation.PushModalAsync(new ContactSelectPage(SelectedRFI.Job, null, FieldName, false, true));
            Busy.IsPageBusy = false;
        }

        private async void NewAttachmentFileButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            // Scheduled sync is turned off while the file is picked and written, and the earlier
            // setting is put back at the end.
            var SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);

            // Android uses the general file picker and iOS offers only photos; on any other
            // platform neither branch runs and the method just restores the setting.
            if (Device.RuntimePlatform == Device.Android)
            {
                var PickedFile = await FilePicker.PickAsync();
                // A cancelled pick returns null, so no attachment is added.
                if (PickedFile == null) { Busy.IsPageBusy = false; }
                else
                {
                    CFileAttachment NewAttachment = new CFileAttachment();
                    NewAttachment.Job = SelectedRFI.Job;
                    NewAttachment.RecordType = CFileAttachment.eRecordType.RFI;
                    NewAttachment.DocumentType = CFileAttachment.eDocumentType.ATTACHMENT;
                    NewAttachment.OriginalFilename = PickedFile.FileName;
                    NewAttachment.MimeType = DependencyService.Get<IFileUtility>().GetMimeType(NewAttachment.OriginalFilename);

                    // The bytes are written to the attachment's cache path before it joins the
                    // list.
                    var FilePath = NewAttachment.GetCachedFilePath();
                    await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, PickedFile.OpenReadAsync().Result.ToByteArray());

                    this.SelectedRFI.AttachmentFiles.Add(NewAttachment);
                    RefreshFilesUI();
                    Busy.IsPageBusy = false;
                }
            }
            if (Device.RuntimePlatform == Device.iOS)
            {
                var PickedFile = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions() { PhotoSize = PhotoSize.Full });
                if (PickedFile == null) { Busy.IsPageBusy = false; }
                else
                {
                    CFileAttachment NewAttachment = new CFileAttachment();
                    NewAttachment.Job = SelectedRFI.Job;
                    NewAttachment.RecordType = CFileAttachment.eRecordType.RFI;
                    NewAttachment.DocumentType = CFileAttachment.eDocumentType.ATTACHMENT;
                    // The filename is the last segment of the picked path, e.g. a path ending in
                    // IMG_1.jpg gives IMG_1.jpg, which also drives the MIME type lookup.
                    NewAttachment.OriginalFilename = Path.GetFileName(PickedFile.Path);
                    NewAttachment.MimeType = DependencyService.Get<IFileUtility>().GetMimeType(NewAttachment.OriginalFilename);

                    var FilePath = NewAttachment.GetCachedFilePath();
                    // The saved bytes come from the rotated stream the media library provides for
                    // external storage, not from the raw picked file.
                    await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, PickedFile.GetStreamWithImageRotatedForExternalStorage().ToByteArray());

                    this.SelectedRFI.AttachmentFiles.Add(NewAttachment);
                    RefreshFilesUI();
                    Busy.IsPageBusy = false;
                }
            }

            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Mirrors NewAttachmentFileButton_Clicked, except files are typed REFERENCE and go into
        /// ReferenceFiles.
        /// </summary>
        private async void NewReferenceFileButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            var SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);

            if (Device.RuntimePlatform == Device.Android)
            {
                var PickedFile = await FilePicker.PickAsync();
                if (PickedFile == null) { Busy.IsPageBusy = false; }
                else
                {
                    CFileAttachment NewAttachment = new CFileAttachment();
                    NewAttachment.Job = SelectedRFI.Job;
                    NewAttachment.RecordType = CFileAttachment.eRecordType.RFI;
                    NewAttachment.DocumentType = CFileAttachment.eDocumentType.REFERENCE;
                    NewAttachment.OriginalFilename = PickedFile.FileName;
                    NewAttachment.MimeType = DependencyService.Get<IFileUtility>().GetMimeType(NewAttachment.OriginalFilename);

                    var FilePath = NewAttachment.GetCachedFilePath();
                    await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, PickedFile.OpenReadAsync().Result.ToByteArray());

                    this.SelectedRFI.ReferenceFiles.Add(NewAttachment);
                    RefreshFilesUI();
                    Busy.IsPageBusy = false;
                }
            }
            if (Device.RuntimePlatform == Device.iOS)
            {
                var PickedFile = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions() { PhotoSize = PhotoSize.Full });
                if (PickedFile == null) { Busy.IsPageBusy = false; }
                else
                {
                    CFileAttachment NewAttachment = new CFileAttachment();
                    NewAttachment.Job = SelectedRFI.Job;
                    NewAttachment.RecordType = CFileAttachment.eRecordType.RFI;
                    NewAttachment.DocumentType = CFileAttachment.eDocumentType.REFERENCE;
                    NewAttachment.OriginalFilename = Path.GetFileName(PickedFile.Path);
                    NewAttachment.MimeType = DependencyService.Get<IFileUtility>().GetMimeType(NewAttachment.OriginalFilename);

                    var FilePath = NewAttachment.GetCachedFilePath();
                    await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, PickedFile.GetStreamWithImageRotatedForExternalStorage().ToByteArray());

                    this.SelectedRFI.ReferenceFiles.Add(NewAttachment);
                    RefreshFilesUI();
                    Busy.IsPageBusy = false;
                }
            }

            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Same modal pattern as ContactLabel_Tapped: the DrawingSelected subscription made in
        /// OnAppearing stays live while DrawingListPage is open.
        /// </summary>
        private async void LinkDrawingButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            this.Busy.IsUserInModal = true;
            await this.Navigation.PushModalAsync(new DrawingListPage(true));

            Busy.IsPageBusy = false;
        }
        
        private async void DeleteDrawing_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;
            // Declining the confirmation clears the busy flag and leaves the link untouched.
            if (await DisplayAlert(CPopup.GenericDialogTitle, "Are you sure you want to remove this link?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel) == false)
            {
                Busy.IsPageBusy = false;
                return;
            }

            // The tapped item arrives as the gesture's command parameter.
            var dwgToDelete = (CDrawingRevision)((Xamarin.Forms.TappedEventArgs)e).Parameter;
            if (dwgToDelete != null)
            {
                // The link is flagged Deleted rather than removed, so it stays in RelatedDrawings
                // and the flag travels with the record; the refresh then swaps in copies that keep
                // the flag.
                dwgToDelete.Deleted = true;
                RefreshDrawingsUI();
            }
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Opens the specification list with the same modal pattern; selections come back through
        /// SpecificationSelected.
        /// </summary>
        private async void LinkSpecificationButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;

            this.Busy.IsUserInModal = true;
            await this.Navigation.PushModalAsync(new SpecificationListPage(true));

            Busy.IsPageBusy = false;
        }
        
        private async void DeleteSpecification_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) { return; }
            Busy.IsPageBusy = true;
            if (await DisplayAlert(CPopup.GenericDialogTitle, "Are you sure you want to remove this link?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel) == false)
            {
                Busy.IsPageBusy = false;
                return;
            }

            var specToDelete = (CSpecSection)((Xamarin.Forms.TappedEventArgs)e).Parameter;
            if (specToDelete != null)
            {
                // Flagged rather than removed, as with drawings, so the copied list still holds
                // the section marked Deleted.
                specToDelete.Deleted = true;
                RefreshSpecificationsUI();
            }
            Busy.IsPageBusy = false;
        }

    }
}
