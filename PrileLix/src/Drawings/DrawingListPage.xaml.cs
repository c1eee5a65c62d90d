/*
 * Shows the drawing revisions of one job and lets the user open a drawing's file, or pick a
 * drawing for another page. SetupPage loads the revisions from local storage, or from the API when
 * storage is empty or more than 12 hours old, and then gives each revision the file attachment
 * whose RecordID matches its RevisionID. SortFilterListView builds FilteredDrawings from Drawings
 * using the search text, the sort criteria and the set and inactive filters, then makes it the
 * list's ItemsSource. Busy.IsPageBusy stops loading, sorting and job changes from overlapping, and
 * Busy.IsItemSelected does the same for taps on the list.
 */
using FFImageLoading.Forms;
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace PrileLix.Drawings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrawingListPage : ContentPage
    {
        /// <summary>
        /// Drawing most recently opened in normal (non-select) mode; it is set just before its file
        /// is downloaded.
        /// </summary>
        public CDrawingRevision LastDrawing { get; set; } = new CDrawingRevision();
        /// <summary>
        /// Full unfiltered list for the current job; SetupPage replaces it whole and
        /// SortFilterListView only reads it.
        /// </summary>
        public List<CDrawingRevision> Drawings { get; set; } = new List<CDrawingRevision>();
        /// <summary>
        /// Rebuilt as a new collection on every SortFilterListView call, so the list's ItemsSource
        /// is reassigned each time rather than this collection being edited.
        /// </summary>
        public ObservableCollection<CDrawingRevision> FilteredDrawings { get; set; } = new ObservableCollection<CDrawingRevision>();
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria() { SortingType = CSortingCriteria.eSortingType.Document_Number };
        public ICommand SortIconTappedCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public bool IsSelectPage { get; set; }

        /// <summary>
        /// Holds two flags: IsPageBusy guards loading, sorting and job selection, and
        /// IsItemSelected guards handling of list taps.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        public DrawingListPage(bool IsSelectPage = false)
        {
            InitializeComponent();

            this.IsSelectPage = IsSelectPage;

            // In select mode the job button is disabled, so the job can't be changed while a
            // drawing is being picked.
            if (IsSelectPage)
            {
                JobNumberNavButton.IsEnabled = false;
            }

            SortIconTappedCommand = new Command(HandleSortIconTap);
            // Refreshing always goes to the API instead of trusting cached storage.
            RefreshCommand = new Command(async () => { await SetupPage(forceRefresh: true); });

            // SetupPage runs synchronously up to its first incomplete await, and the constructor
            // continues from there without waiting for it to finish.
            _ = SetupPage();

            BindingContext = this;
        }

        #region UI Events

        private void DrawingsSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // SetupPage clears the search text, which raises this event, and calls
            // SortFilterListView itself when done, so filtering is skipped while it runs.
            if (Busy.IsPageBusy)
                return;

            SortFilterListView();
        }

        private async void DrawingsListView_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            // Clearing SelectedItem further down raises this event again with nothing selected;
            // because IsItemSelected is still true then, that nested call returns here.
            if (Busy.IsItemSelected)
                return;

            Busy.IsItemSelected = true;
            ShowLoadingIndicator();

            CollectionView SenderListView = (CollectionView)sender;
            CDrawingRevision SelectedDrawing = (CDrawingRevision)SenderListView.SelectedItem;

            if (IsSelectPage)
            {
                // The subscriber gets the selected revision and the modal closes; no file is
                // downloaded in this mode.
                MessagingCenter.Send(this, "DrawingSelected", SelectedDrawing);
                await Navigation.PopModalAsync(false);
            }
            else
            {
                // With no drawing or no attachment, the flags are reset and the handler returns
                // early.
                if (SelectedDrawing == null || SelectedDrawing.ImageAttachment == null)
                {
                    HideLoadingIndicator();
                    Busy.IsItemSelected = false;
                    return;
                }

                LastDrawing = SelectedDrawing;
                CFileAttachment File = SelectedDrawing.ImageAttachment;

                // If storage permission is refused, the download is skipped, but the selection is
                // still cleared and the row highlighted below.
                if (await Permissions.RequestAsync<Permissions.StorageWrite>() == PermissionStatus.Granted)
                {
                    //Need to clobber sync because download will take too long
                    bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
                    // The earlier value is kept in SyncScheduleValue and restored after the
                    // download attempt and a one-second delay.
                    Settings.SetSynchronizeOnSchedule(false);

                    try
                    {
                        // A false result becomes an exception, so a missing file and a failed
                        // request show the same alert and are both sent to Raygun.
                        bool FileExists = await File.DownloadFromAPI(TimeoutQuickly: true);
                        if (!FileExists)
                            throw new Exception("Failed to download file");
                        
                        DependencyService.Get<IFileUtility>().OpenFile(File.GetCachedFilePath(), File.MimeType);
                    }
                    catch (Exception ExceptionThrown)
                    {
                        await DisplayAlert("No File Found", "Please double check your internet connection and verify the file exists in the Portal.", CPopup.GenericCancel);
                        Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                    }
                    await Task.Delay(1000);
                    Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
                }

                // Clearing the selection lets the same row be tapped again later.
                SenderListView.SelectedItem = null;

                // Only rows that are not already white are reset and notified, which avoids
                // redundant property-change notifications; the selected row is then marked orange.
                foreach (var x in Drawings)
                {
                    if(x.CollectionViewBackgroundColor != "White")
                    {
                        x.CollectionViewBackgroundColor = "White";
                        x.TriggerAllPropertiesChanged();
                    }
                }
                SelectedDrawing.CollectionViewBackgroundColor = "Orange";
                SelectedDrawing.TriggerAllPropertiesChanged();
            }

            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }

        private async Task SetupPage(bool forceRefresh = false)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            if (forceRefresh)
            {
                // A forced refresh first scrolls the list back to the top.
                DrawingsListView.ScrollTo(0, position: ScrollToPosition.Center, animate: true);
            }

            // Clearing the search keeps stale text from filtering the new list; the TextChanged it
            // raises is ignored because IsPageBusy is set.
            DrawingsSearchBar.Text = "";

            // When the button shows nothing or the default job, it takes the saved job number if
            // one exists, otherwise the default job number.
            if (string.IsNullOrEmpty(JobNumberNavButton.Text) || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
            {
                if (Settings.GetSelectedJobNumber().Length > 0)
                    JobNumberNavButton.Text = Settings.GetSelectedJobNumber();
                else
                    JobNumberNavButton.Text = CJob.GetDefaultJob().JobNumber;
            }

            // With no valid job nothing is loaded; OnAppearing is where the user is sent to choose
            // a job.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                Busy.IsPageBusy = false;
                return;
            }

            List<CFileAttachment> FileAttachments = new List<CFileAttachment>();

            if (!forceRefresh)
            {
                Drawings = await Task.Run(() => CDrawingRevision.GetFromStorage(new CDrawingRevisionSearchCriteria() { Job = JobNumberNavButton.Text, IncludeSuperceded = false, IncludeUnpublished = false }));

                // Staleness is judged by the first cached revision. Example: fetched 13 hours ago
                // is earlier than now minus 12 hours, so forceRefresh is set. An empty list gives
                // DateTime.Now here, but the Count check forces a refresh anyway.
                DateTime LastAPIFetchDate = Drawings.FirstOrDefault()?.LastAPIFetchDate ?? DateTime.Now;
                if (Drawings.Count == 0 || LastAPIFetchDate < DateTime.Now.AddHours(-12))
                    forceRefresh = true;
                else
                    FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria() { RecordType = CFileAttachment.eRecordType.DRAWING, DocumentType = CFileAttachment.eDocumentType.REFERENCE, Job = JobNumberNavButton.Text });
            }

            if (forceRefresh)
            {
                await CDrawingRevision.GetFromAPI(JobNumberNavButton.Text, TimeoutLimit: TimeSpan.FromSeconds(10));
                // After the API call the list is read back from storage, so both paths show what
                // storage holds.
                Drawings = await Task.Run(() => CDrawingRevision.GetFromStorage(new CDrawingRevisionSearchCriteria() { Job = JobNumberNavButton.Text, IncludeSuperceded = false, IncludeUnpublished = false }));
            }

            if (Drawings.Count > 0)
            {
                // Attachments are fetched when none are loaded or any cached signed URL has
                // expired, with a 5-second limit.
                if (FileAttachments.Count == 0 || FileAttachments.Exists((t) => t.SignedURLExpired == true))
                {
                    FileAttachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria() { RecordType = CFileAttachment.eRecordType.DRAWING, DocumentType = CFileAttachment.eDocumentType.REFERENCE, Job = JobNumberNavButton.Text, WriteToSQLite = true, TimeoutLimit = TimeSpan.FromSeconds(5) });
                    
                    // If the API returns nothing in time, cached attachments are used, and the
                    // user is told only when some exist.
                    if (FileAttachments.Count == 0)
                    {
                        FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria() { RecordType = CFileAttachment.eRecordType.DRAWING, DocumentType = CFileAttachment.eDocumentType.REFERENCE, Job = JobNumberNavButton.Text }); //Check later if something in storage
                        if (FileAttachments.Count > 0)
                            await DisplayAlert("Slow Connection", "Your connection is not fast enough to download from the portal. The files available are those previously cached", CPopup.GenericCancel);
                    }
                }
            }

            foreach (CDrawingRevision Drawing in Drawings)
            {
                // Each revision gets the first attachment whose RecordID equals its RevisionID, or
                // the no-image placeholder when none matches.
                Drawing.ImageAttachment = FileAttachments.Where(t => t.RecordID == Drawing.RevisionID).DefaultIfEmpty(CFileAttachment.GetNoImageFileAttachment()).FirstOrDefault();
            }

            SortFilterListView();
            // The flag is cleared before the empty-list handling, because
            // JobNumberNavButton_Clicked returns at once while IsPageBusy is true.
            Busy.IsPageBusy = false;

            // For an empty list, causes are checked in order: no internet, then failed
            // authentication, then the default job (which opens the job picker), and otherwise a
            // message saying nothing is stored yet.
            if(Drawings.Count == 0)
            {
                if (!CDevice.IsDeviceConnectedToInternet())
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                    });

                }
                else if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                    });
                }
                else if (JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
                {
                    JobNumberNavButton_Clicked(null, null);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Where are my drawings?", "We don't have any drawings stored on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection. Images and PDFs will be stored for offline access after viewing them just once.", CPopup.GenericCancel);
                    });
                }
            }
        }

        private void RefreshListButton_Clicked(object sender, EventArgs e)
        {
            // The parameter is ignored by the parameterless Command; SetupPage's own IsPageBusy
            // check decides whether anything runs.
            RefreshCommand.Execute(Busy.IsPageBusy);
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
        #endregion

        #region Sorting and Filtering

        /// <summary>
        /// IsPageBusy is set only until the sort page has been pushed, not while it stays open.
        /// </summary>
        public async void HandleSortIconTap()
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            // The sort page receives the current job number through the criteria.
            SortingCriteria.Job = JobNumberNavButton.Text;

            await Navigation.PushModalAsync(new DrawingListSortPage(SortingCriteria,
                async () =>
                {
                    await Navigation.PopModalAsync(false);
                },
                async (item) =>
                {
                    CSortingCriteria Result = (CSortingCriteria)item;
                    if (Result != null)
                    {
                        SortingCriteria = Result;
                        SortFilterListView();
                    }
                }));
            Busy.IsPageBusy = false;
        }

        private void SortFilterListView()
        {
            // Search is a case-insensitive substring match on the display text or the set name.
            if (!string.IsNullOrWhiteSpace(DrawingsSearchBar.Text))
            {
                FilteredDrawings = new ObservableCollection<CDrawingRevision>(Drawings.FindAll(t => t.DisplayNameText.ToLower().Contains(DrawingsSearchBar.Text.ToLower()) || t.Set.Name.ToLower().Contains(DrawingsSearchBar.Text.ToLower())));
            }
            else
            {
                FilteredDrawings = new ObservableCollection<CDrawingRevision>(Drawings);
            }

            // Sorting happens after searching, and any sort type not listed keeps the filtered
            // order.
            switch (SortingCriteria.SortingType)
            {
                case CSortingCriteria.eSortingType.DatabaseID:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.OrderBy(t => t.RevisionID).ToList());
                    }
                    else
                    {
                        FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.OrderByDescending(t => t.RevisionID).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.OrderBy(o => o.Drawing.Number).ToList());
                    }
                    else
                    {
                        FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.OrderByDescending(o => o.Drawing.Number).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.DrawingDate:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.OrderBy(o => o.DrawingDate).ToList());
                    }
                    else
                    {
                        FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.OrderByDescending(o => o.DrawingDate).ToList());
                    }
                    break;
                default:
                    break;
            }

            // RevisionIDs to remove are collected first and dropped from the list in one pass
            // below.
            List<int> FilteredIDs = new List<int>();

            bool ShowingExiledDrawings = false;

            // Once any drawing sets are chosen, drawings from other sets are excluded, and the
            // icon is flagged as showing a non-default view.
            if (SortingCriteria.DrawingSets.Count > 0)
            {
                FilteredIDs.AddRange(FilteredDrawings.Where(t => !SortingCriteria.DrawingSets.Exists(x => x.SetID == t.Set.SetID)).Select(t => t.RevisionID.Value).ToList());
                ShowingExiledDrawings = true;
            }

            // Drawings in inactive sets are removed unless ShowInactiveDrawings is on, and turning
            // that on also flags the icon.
            if (!SortingCriteria.ShowInactiveDrawings)
                FilteredIDs.AddRange(FilteredDrawings.Where(t => t.Set.IsActive == false).Select(t => t.RevisionID.Value).ToList());
            else
                ShowingExiledDrawings = true;

            // RevisionID.Value is read for every drawing here, so every listed revision needs a
            // RevisionID.
            FilteredDrawings = new ObservableCollection<CDrawingRevision>(FilteredDrawings.Where(t => FilteredIDs.Exists(x => x == t.RevisionID.Value) == false).ToList());
            DrawingsListView.ItemsSource = FilteredDrawings;

            // An orange sort icon shows the list is filtered by set or is including inactive sets;
            // dark gray means the default view.
            if (ShowingExiledDrawings)
                SortIcon.TextColor = Color.Orange;
            else
                SortIcon.TextColor = Color.DarkGray;
        }
        #endregion

        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            // In the job picker, cancel just closes the modal, and choosing a job saves it,
            // updates the button and reloads the list.
            await Navigation.PushModalAsync(new JobListPage(IsJobToBeReturned: true, IsDefaultJobShown: false, onCancel: async () =>
            {
                await Navigation.PopModalAsync(false);
            }, onSelected: async (item) =>
            {
                CJob SelectedJob = (CJob)item;
                if (SelectedJob != null)
                {
                    Settings.SetSelectedJobNumber(SelectedJob.JobNumber);
                    JobNumberNavButton.Text = SelectedJob.JobNumber;

                    // The set filter is cleared because the chosen sets belonged to the previous
                    // job.
                    SortingCriteria.DrawingSets = new List<CDrawingSet>();

                    //Force loading indicator to move up
                    if(Device.RuntimePlatform == Device.iOS)
                        ShowLoadingIndicator();

                    // This reload relies on IsPageBusy being false when the callback runs;
                    // otherwise SetupPage would return without loading.
                    await SetupPage();

                    if (Device.RuntimePlatform == Device.iOS)
                        HideLoadingIndicator();
                }
            }));

            // Cleared once the push finishes, not when the job picker is closed.
            Busy.IsPageBusy = false;
        }

        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            // Without a valid job, the user is sent to the job picker if jobs exist in storage, or
            // to the synchronize page if there are none.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                if (CJob.GetJobListFromStorage(false).Count > 0)
                    JobNumberNavButton_Clicked(null, null);
                else
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please use the synchronize page first.", CPopup.GenericCancel);
                    await Navigation.PushAsync(new Synchronize.SynchronizePage(AutoStartSync: false));
                }
            }
        }
    }
}
