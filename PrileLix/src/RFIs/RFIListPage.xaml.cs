/*
 * Shows the RFIs of one job in a searchable, sortable list. They are loaded from local storage,
 * and refreshed from the API when that cache is empty or more than 12 hours old. SetupPage
 * resolves the job number, fills RFIs and attaches a cached PDF record to each, then
 * SortFilterListView derives FilteredRFIs from RFIs through the search text, sort order and status
 * and type filters. Editing, creating, sorting and job picking each push another page with a
 * callback that updates RFIs or SortingCriteria and reruns SortFilterListView. The shared Busy
 * flags stop a second action from starting while one is running.
 */
using FFImageLoading;
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Synchronize;
using PrileLix.Utility;
using PrileLix.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace PrileLix.RFIs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RFIListPage : ContentPage
    {
        public ICommand SortIconTappedCommand { get; set; }
        public ICommand RefreshCommand { get; set; }

        /// <summary>
        /// Set to the RFI opened from the list or returned from the edit page, so it always points
        /// at the most recent one handled here.
        /// </summary>
        public CRFI LastRFI { get; set; } = new CRFI();

        /// <summary>
        /// Full unfiltered list for the current job; FilteredRFIs is rebuilt from it on every
        /// search, sort or filter change.
        /// </summary>
        public List<CRFI> RFIs { get; set; } = new List<CRFI>();

        public System.Collections.ObjectModel.ObservableCollection<CRFI> FilteredRFIs { get; set; } = new System.Collections.ObjectModel.ObservableCollection<CRFI>();

        /// <summary>
        /// Starts sorted by document number; the sort page replaces the whole object rather than
        /// editing it.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria { SortingType = CSortingCriteria.eSortingType.Document_Number };

        /// <summary>
        /// IsPageBusy guards loading, sorting, job picking and creating; IsItemSelected guards only
        /// row taps, so a tap can still open an RFI while a load is running.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        public RFIListPage()
        {
            InitializeComponent();

            SortIconTappedCommand = new Command(HandleSortIconTap);

            RefreshCommand = new Command(async () =>
            {
                // Goes through SetupPage, so a refresh requested while the page is busy is dropped
                // rather than queued.
                await SetupPage(true);
            });

            // Started without awaiting, so the constructor finishes and sets BindingContext while
            // storage and the API may still be loading.
            SetupPage(false);

            BindingContext = this;
        }

        private void RFISearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing during a load does not filter; SetupPage clears the search text and runs
            // SortFilterListView itself when it finishes.
            if (Busy.IsPageBusy) { return; }

            SortFilterListView();
        }

        private void RefreshListButton_Clicked(object sender, EventArgs e)
        {
            RefreshCommand.Execute(Busy.IsPageBusy);
        }

        public void ShowLoadingIndicator()
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
        }

        private async void RFIListView_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            if (Busy.IsItemSelected) { return; }

            Busy.IsItemSelected = true;

            ShowLoadingIndicator();

            // The sender is cast to CollectionView, so this handler only works when attached to a
            // CollectionView selection event.
            var SenderListView = (CollectionView)sender;
            var SelectedRFI = (CRFI)SenderListView.SelectedItem;
            // A null selection, such as the one raised when the selection is cleared below,
            // releases the guard and does nothing else.
            if (SelectedRFI == null)
            {
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }

            LastRFI = SelectedRFI;
            // PushAsync completes once the edit page is shown, not when the user leaves it, so the
            // code after this call runs before the save callback.
            await Navigation.PushAsync(new RFIEditPage(SelectedRFI, new Action(async () => { await Navigation.PopAsync(false); }), new Action<object>(async (item) =>
            {
                var RFI = (CRFI)item;
                if (RFI != null)
                {
                    var AddedNewItem = false;

                    // Refreshes bindings on the tapped row, covering the case where the edit page
                    // changed that same object.
                    SelectedRFI.TriggerAllPropertiesChanged();

                    // A different SQLiteID means the edit page returned a separate record, which
                    // is treated as a new item and put at the top of RFIs before re-sorting.
                    if (SelectedRFI.SQLiteID != RFI.SQLiteID)
                    {
                        RFIs.Insert(0, RFI);
                        AddedNewItem = true;
                    }

                    LastRFI = RFI;

                    SortFilterListView();
                    // Scrolls only to a newly added item, and only if it survived the current
                    // search and filters.
                    if (AddedNewItem && FilteredRFIs.Where(t => t.RFIID == RFI.RFIID).Count() > 0) { RFIListView.ScrollTo(RFI, null, ScrollToPosition.Center, true); }
                }
            })));

            // Clearing the selection lets the same row be tapped again; any selection event raised
            // by this finds IsItemSelected still true and returns early.
            SenderListView.SelectedItem = null;

            // Resets every visible row to White and then marks the tapped row Orange, so at most
            // one visible row stays highlighted.
            foreach (var Item in FilteredRFIs)
            {
                if (Item.CollectionViewBackgroundColor != "White")
                {
                    Item.CollectionViewBackgroundColor = "White";
                    Item.TriggerAllPropertiesChanged();
                }
            }

            SelectedRFI.CollectionViewBackgroundColor = "Orange";
            SelectedRFI.TriggerAllPropertiesChanged();

            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }

        private async void NewRFIButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            await Navigation.PushAsync(new RFIEditPage(new Action(async () => { await Navigation.PopAsync(false); }), new Action<object>(async (item) =>
            {
                var RFI = (CRFI)item;
                if (RFI != null)
                {
                    // The created RFI is marked Orange here; the White reset below has already run
                    // when the push completed, so it does not undo this.
                    RFI.CollectionViewBackgroundColor = "Orange";
                    RFIs.Insert(0, RFI);
                    LastRFI = RFI;

                    SortFilterListView();
                    if (FilteredRFIs.Where(t => t.RFIID == RFI.RFIID).Count() > 0) { RFIListView.ScrollTo(RFI, null, ScrollToPosition.Center, true); }
                }
            })));

            // Clears the highlight left from a previously opened or created row as soon as the
            // edit page is shown.
            foreach (var Item in FilteredRFIs)
            {
                if (Item.CollectionViewBackgroundColor != "White")
                {
                    Item.CollectionViewBackgroundColor = "White";
                    Item.TriggerAllPropertiesChanged();
                }
            }

            // Released when the push completes, not when the edit page closes.
            Busy.IsPageBusy = false;
        }

        private async Task SetupPage(bool ForceRefresh = false)
        {
            if (Busy.IsPageBusy) { return; }

            Busy.IsPageBusy = true;

            // On a manual refresh, scrolls back to the first row before the list is replaced.
            if (ForceRefresh && FilteredRFIs.Count > 0) { RFIListView.ScrollTo(0, -1, ScrollToPosition.Center, true); }

            RFISearchBar.Text = "";

            // The job on the button is only replaced when it is empty or still the default. It
            // then takes the saved job number, or the default job when none is saved.
            if (string.IsNullOrEmpty(JobNumberNavButton.Text) || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
            {
                if (Settings.GetSelectedJobNumber().Length > 0) { JobNumberNavButton.Text = Settings.GetSelectedJobNumber(); }
                else { JobNumberNavButton.Text = CJob.GetDefaultJob().JobNumber; }
            }

            // An invalid job stops the load here; OnAppearing handles sending the user to pick a
            // job or synchronize.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                Busy.IsPageBusy = false;
                return;
            }

            var FileAttachments = new List<CFileAttachment>();

            if (!ForceRefresh)
            {
                // The storage read runs on a background thread so the UI thread stays free while
                // the query runs.
                RFIs = await Task.Run(() => { return CRFI.GetFromStorage(new CRFISearchCriteria { Job = JobNumberNavButton.Text }); });
                // Only the first stored RFI's fetch date is checked. For example, a fetch at 08:00
                // read at 21:00 is 13 hours old and forces an API refresh; an empty list also
                // forces one.
                var LatestAPIFetchDate = RFIs.FirstOrDefault()?.LastAPIFetchDate ?? DateTime.Now;
                if (RFIs.Count == 0 || LatestAPIFetchDate < DateTime.Now.AddHours(-12))
                {
                    ForceRefresh = true;
                }
                else
                {
                    // Cached attachment records are only read on the storage path; after a forced
                    // refresh FileAttachments stays empty, so the API fetch below always runs.
                    FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria
                    {
                        RecordType = CFileAttachment.eRecordType.RFI_PDF_CACHE,
                        DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                        Job = JobNumberNavButton.Text
                    });
                }
            }

            if (ForceRefresh)
            {
                await CRFI.GetFromAPI(JobNumberNavButton.Text, TimeSpan.FromSeconds(10));
                RFIs = await Task.Run(() => { return CRFI.GetFromStorage(new CRFISearchCriteria { Job = JobNumberNavButton.Text }); });
            }

            if (RFIs.Count > 0)
            {
                // Attachments are fetched again when none are known or any cached signed URL has
                // expired.
                if (FileAttachments.Count == 0 || FileAttachments.Exists(t => t.SignedURLExpired))
                {
                    FileAttachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria
                    {
                        RecordType = CFileAttachment.eRecordType.RFI_PDF_CACHE,
                        DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                        Job = JobNumberNavButton.Text,
                        WriteToSQLite = true,
                        TimeoutLimit = TimeSpan.FromSeconds(5)
                    });

                    // An empty API result is taken as a slow or failed connection, and the
                    // previously stored records are used instead.
                    if (FileAttachments.Count == 0)
                    {
                        FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria
                        {
                            RecordType = CFileAttachment.eRecordType.RFI_PDF_CACHE,
                            DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                            Job = JobNumberNavButton.Text
                        });
                        // The alert is shown only when the fallback found cached files, and it is
                        // not awaited, so loading carries on behind it.
                        if (FileAttachments.Count > 0) { DisplayAlert("Slow Connection", "Your connection is not fast enough to download from the portal. The files available are those previously cached", CPopup.GenericCancel); }
                    }
                }
            }

            foreach (var Item in RFIs)
            {
                // DefaultIfEmpty gives each RFI a blank CFileAttachment when no record has a
                // matching RecordID, so PDFCacheFile is never left null by this loop.
                Item.PDFCacheFile = FileAttachments.Where(t => t.RecordID == Item.RFIID).DefaultIfEmpty(new CFileAttachment()).FirstOrDefault();
            }

            SortFilterListView();

            // Busy is released before the scroll and the empty-list checks, so the job picker
            // opened below is not blocked by this load.
            Busy.IsPageBusy = false;

            if (FilteredRFIs.Count > 0)
            {
                // Waits 100 ms after the new ItemsSource is set before scrolling to the first row.
                await Task.Delay(100);
                RFIListView.ScrollTo(0, -1, ScrollToPosition.Center, true);
            }
            else if (RFIs.Count == 0)
            {
                if (!CDevice.IsDeviceConnectedToInternet())
                {
                    Device.BeginInvokeOnMainThread(async () => { await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel); });
                }
                else
                {
                    // With internet available but no RFIs, the logged-in user is checked to tell
                    // an authentication failure apart from an empty job.
                    var User = await Utility.Authentication.CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters());
                    if (User == null)
                    {
                        Device.BeginInvokeOnMainThread(async () => { await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel); });
                    }
                    else
                    {
                        // If the user is still on the default job, the job picker opens instead of
                        // a message.
                        if (JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
                        {
                            JobNumberNavButton_Clicked(null, null);
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Where are my RFIs?", "We don't have any RFIs stored on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection. Images and PDFs will be stored for offline access after viewing them just once.", CPopup.GenericCancel); });
                        }
                    }
                }
            }
        }

        private void SortFilterListView()
        {
            // The search is case-insensitive and matches the displayed RFI number or the subject.
            if (!string.IsNullOrWhiteSpace(RFISearchBar.Text))
            {
                FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(RFIs.FindAll(t => t.GetRFINumberForDisplay().ToLower().Contains(RFISearchBar.Text.ToLower()) || t.Subject.ToLower().Contains(RFISearchBar.Text.ToLower())));
            }
            else
            {
                FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(RFIs);
            }

            // Each step builds a new collection rather than changing one in place, and only the
            // final collection is given to the list. An unrecognised sort type leaves the filtered
            // order as it is.
            switch (SortingCriteria.SortingType)
            {
                case CSortingCriteria.eSortingType.DatabaseID:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.OrderBy(t => t.RFIID).ToList());
                    }
                    else
                    {
                        FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.OrderByDescending(t => t.RFIID).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        // Sorts by the display string, so ordering is textual: for example
                        // "RFI-10" comes before "RFI-9".
                        FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.OrderBy(t => t.GetRFINumberForDisplay()).ToList());
                    }
                    else
                    {
                        FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.OrderByDescending(t => t.GetRFINumberForDisplay()).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.DateCreated:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.OrderBy(t => t.DateInit).ToList());
                    }
                    else
                    {
                        FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.OrderByDescending(t => t.DateInit).ToList());
                    }
                    break;
            }

            // Collects the IDs of rows that fail any active filter; removing them all below means
            // a row must pass both the status and the type filter. For example, statuses {Open}
            // with no types chosen keeps only Open rows.
            List<int> FilteredIDs = new List<int>();
            var ActiveFilters = false;

            if (SortingCriteria.RFIStatuses.Count > 0)
            {
                FilteredIDs.AddRange(FilteredRFIs.Where(t => !SortingCriteria.RFIStatuses.Exists(x => x == t.Status)).Select(t => t.RFIID.Value).ToList());
                ActiveFilters = true;
            }

            if (SortingCriteria.RFITypes.Count > 0)
            {
                FilteredIDs.AddRange(FilteredRFIs.Where(t => !SortingCriteria.RFITypes.Exists(x => x == t.Type)).Select(t => t.RFIID.Value).ToList());
                ActiveFilters = true;
            }

            FilteredRFIs = new System.Collections.ObjectModel.ObservableCollection<CRFI>(FilteredRFIs.Where(t => !FilteredIDs.Exists(x => x == t.RFIID)).ToList());

            RFIListView.ItemsSource = FilteredRFIs;

            // The icon turns orange only when a status or type filter is set; sort order alone
            // leaves it gray.
            if (ActiveFilters)
            {
                RFISortIcon.TextColor = Color.Orange;
            }
            else
            {
                RFISortIcon.TextColor = Color.DarkGray;
            }
        }

        public async void HandleSortIconTap()
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            // Marks that a modal is open; OnAppearing clears this when the page shows again.
            Busy.IsUserInModal = true;

            // Passes the current job to the sort page along with the criteria.
            SortingCriteria.Job = JobNumberNavButton.Text;

            await Navigation.PushModalAsync(new RFIListSortPage(SortingCriteria, new Action(async () => { await Navigation.PopModalAsync(false); }), new Action<object>((item) =>
            {
                var Criteria = (CSortingCriteria)item;
                if (Criteria != null)
                {
                    // The returned criteria replace the old ones completely, and the list is
                    // rebuilt from RFIs.
                    SortingCriteria = Criteria;
                    SortFilterListView();
                }
            })));

            Busy.IsPageBusy = false;
        }

        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            // The picked job is saved to Settings and shown on the button, so SetupPage's job
            // resolution keeps it on later loads.
            await Navigation.PushModalAsync(new JobListPage(true, false, new Action(async () => { await Navigation.PopModalAsync(false); }), new Action<object>(async (item) =>
            {
                var Job = (CJob)item;

                if (Job != null)
                {
                    Settings.SetSelectedJobNumber(Job.JobNumber);
                    JobNumberNavButton.Text = Job.JobNumber;

                    // On iOS the loading indicator is shown for the reload; other platforms reload
                    // without it.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        ShowLoadingIndicator();
                    }

                    // Reloads using storage first; the API is only called if the cache for the new
                    // job is empty or stale.
                    await SetupPage(false);

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        HideLoadingIndicator();
                    }
                }
            })));

            // Released when the picker is shown, before a job is chosen.
            Busy.IsPageBusy = false;
        }

        protected override async void OnAppearing()
        {
            // This flag is set on every appearance, including when a modal or pushed page closes.
            CDevice.IsOnAppearingAllowedToExecute = true;

            if (Busy.IsUserInModal) { Busy.IsUserInModal = false; }

            // With no valid job, the job picker opens if jobs are stored; otherwise the user is
            // told and sent to the synchronize page.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                if (CJob.GetJobListFromStorage(false).Count > 0) { JobNumberNavButton_Clicked(null, null); }
                else
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please use the synchronize page first.", CPopup.GenericCancel);
                    await Navigation.PushAsync(new SynchronizePage(false));
                }
            }
        }
        /// <summary>
        /// Nothing is released when the page is hidden, so the loaded list, filters and highlight
        /// remain for the next appearance.
        /// </summary>
        protected override void OnDisappearing()
        {
        }
    }
}
