/*
 * Shows the submittal revisions of the selected job as a searchable, sortable and filterable list,
 * and opens a detail page for the tapped item. SetupPage fills Submittals from local storage or
 * the API, refetching when the list is empty or more than 12 hours old, and attaches each
 * submittal's cached PDF record. SortFilterListView then builds FilteredSubmittals from Submittals
 * and binds it to the list. The Busy flags are shared by every handler: IsPageBusy stops loads,
 * searches and modal opens from overlapping, and IsItemSelected stops selection from re-entering.
 * The job picker and sort modals return their results through callbacks that reload or refilter
 * the page.
 */
using PrileLix.Contacts;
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
using Xamarin.Forms;

namespace PrileLix.Submittals
{
    public partial class SubmittalListPage : ContentPage
    {
        public ICommand SortIconTappedCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        /// <summary>
        /// Set to the row most recently opened from the list.
        /// </summary>
        public CSubmittalRevision LastSubmittal { get; set; } = new CSubmittalRevision();
        /// <summary>
        /// Full list for the current job; the source that every search and filter pass starts from.
        /// </summary>
        public List<CSubmittalRevision> Submittals { get; set; } = new List<CSubmittalRevision>();
        /// <summary>
        /// Replaced by a new collection on every filter pass rather than changed in place, so the
        /// list's ItemsSource has to be reassigned each time.
        /// </summary>
        public ObservableCollection<CSubmittalRevision> FilteredSubmittals { get; set; } = new ObservableCollection<CSubmittalRevision>();
        /// <summary>
        /// The page starts sorted by document number; the sort modal can replace this object as a
        /// whole.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria()
        {
            SortingType = CSortingCriteria.eSortingType.Document_Number,
        };
        public CBusy Busy { get; set; } = new CBusy();
        public SubmittalListPage()
        {
            InitializeComponent();

            SortIconTappedCommand = new Command(HandleSortIconTap);

            // Refresh always forces an API fetch; the command ignores any parameter passed to
            // Execute.
            RefreshCommand = new Command(async () =>
            {
                await SetupPage(true);

                return;
            });

            // Not awaited, so the constructor returns once SetupPage reaches its first incomplete
            // await, and the load finishes afterwards.
            SetupPage();

            // The page binds to itself, so the XAML reaches the commands and properties declared
            // here.
            BindingContext = this;
        }
        private async void SubmittalListView_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with a null item; the flag is
            // still set at that point, so that second call returns here.
            if (Busy.IsItemSelected)
            {
                return;
            }

            Busy.IsItemSelected = true;

            ShowLoadingIndicator();

            CollectionView SenderListView = (CollectionView)sender;
            CSubmittalRevision SelectedSubmittal = (CSubmittalRevision)SenderListView.SelectedItem;

            // A null selection (a deselect) only undoes the flag and the loading indicator.
            if (SelectedSubmittal == null)
            {
                HideLoadingIndicator();

                Busy.IsItemSelected = false;

                return;
            }

            LastSubmittal = SelectedSubmittal;

            // The selection is cleared only after the detail page is pushed, so tapping the same
            // row later counts as a new selection.
            await Navigation.PushAsync(new SubmittalDetailPage(SelectedSubmittal));

            //Clear selected item
            SenderListView.SelectedItem = null;

            // Only one row stays highlighted: every other row goes back to White, and each colour
            // change is followed by TriggerAllPropertiesChanged.
            foreach (CSubmittalRevision item in FilteredSubmittals)
            {
                if (item.CollectionViewBackgroundColor != "White")
                {
                    item.CollectionViewBackgroundColor = "White";
                    item.TriggerAllPropertiesChanged();
                }
            }

            SelectedSubmittal.CollectionViewBackgroundColor = "Orange";
            SelectedSubmittal.TriggerAllPropertiesChanged();

            HideLoadingIndicator();

            Busy.IsItemSelected = false;
        }
        private void SubmittalSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // SetupPage clears the search text while IsPageBusy is set, so that change is ignored
            // here and SetupPage runs the filter itself once loading ends.
            if (Busy.IsPageBusy)
            {
                return;
            }

            SortFilterListView();
        }
        /// <summary>
        /// Loads the list for the job shown on the nav button, cache first unless ForceRefresh is
        /// set, then reports why the list is empty if it ends up empty.
        /// </summary>
        private async Task SetupPage(bool ForceRefresh = false)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            if (ForceRefresh)
            {
                SubmittalListView.ScrollTo(index: 0, position: ScrollToPosition.Center, animate: true);
            }

            SubmittalSearchBar.Text = "";

            // An empty button or the default job placeholder is replaced by the saved job number,
            // or by the default job when none is saved.
            if (string.IsNullOrEmpty(JobNumberNavButton.Text) || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
            {
                if (Settings.GetSelectedJobNumber().Length > 0)
                {
                    JobNumberNavButton.Text = Settings.GetSelectedJobNumber();
                }
                else
                {
                    JobNumberNavButton.Text = CJob.GetDefaultJob().JobNumber;
                }
            }

            // An invalid job number stops the load; OnAppearing is where the user is sent to pick
            // or sync a job.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                Busy.IsPageBusy = false;

                return;
            }

            List<CFileAttachment> FileAttachments = new List<CFileAttachment>();

            if (!ForceRefresh)
            {
                // Storage is read on a worker thread so the UI stays responsive.
                Submittals = await Task.Run(() => CSubmittalRevision.GetFromStorage(new CSubmittalSearchCriteria()
                {
                    Job = JobNumberNavButton.Text
                }));

                // Only the first item's fetch date is checked. For example, a list last fetched 13
                // hours ago has a date earlier than Now minus 12 hours, so it is refetched. For an
                // empty list the fallback date is never used, because Count == 0 already forces a
                // refresh.
                DateTime APIFetchDate = Submittals.FirstOrDefault()?.LastAPIFetchDate ?? DateTime.Now;

                if (Submittals.Count == 0 || APIFetchDate < DateTime.Now.AddHours(-12))
                {
                    ForceRefresh = true;
                }
                else
                {
                    // Cached attachments are read only on this cache path. On a forced refresh the
                    // list stays empty, which makes the attachment API call below run.
                    FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria()
                    {
                        RecordType = CFileAttachment.eRecordType.SUBMITTAL_PDF_CACHE,
                        DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                        Job = JobNumberNavButton.Text,
                    });
                }
            }

            if (ForceRefresh)
            {
                // The submittals are taken from storage after this call, not from what it returns.
                await CSubmittalRevision.GetFromAPI(JobNumberNavButton.Text, TimeSpan.FromSeconds(10));

                Submittals = await Task.Run(() => CSubmittalRevision.GetFromStorage(new CSubmittalSearchCriteria()
                {
                    Job = JobNumberNavButton.Text
                }));
            }

            if (Submittals.Count > 0)
            {
                // Attachments are refetched when none are known or any signed URL has expired;
                // WriteToSQLite stores the result for later cache reads.
                if (FileAttachments.Count == 0 || FileAttachments.Exists(t => t.SignedURLExpired))
                {
                    FileAttachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria()
                    {
                        RecordType = CFileAttachment.eRecordType.SUBMITTAL_PDF_CACHE,
                        DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                        Job = JobNumberNavButton.Text,
                        WriteToSQLite = true,
                        TimeoutLimit = TimeSpan.FromSeconds(5)
                    });

                    // An empty API result, for example after the 5 second timeout, falls back to
                    // the stored attachments, and the user is told when those stored ones are all
                    // that is available.
                    if (FileAttachments.Count == 0)
                    {
                        FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria()
                        {
                            RecordType = CFileAttachment.eRecordType.SUBMITTAL_PDF_CACHE,
                            DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                            Job = JobNumberNavButton.Text,
                        });

                        if (FileAttachments.Count > 0)
                        {
                            await DisplayAlert("Slow Connection",
                                "Your connection is not fast enough to download from the portal. The files available are those previously cached", 
                                CPopup.GenericCancel);
                        }
                    }
                }
            }

            // Each submittal gets the first attachment whose RecordID matches its
            // SubmittalRevisionID, or a new empty CFileAttachment, so DocumentAttachment is never
            // left null here.
            foreach (CSubmittalRevision Item in Submittals)
            {
                Item.DocumentAttachment =
                    FileAttachments.Where(t => t.RecordID == Item.SubmittalRevisionID).DefaultIfEmpty(new CFileAttachment()).FirstOrDefault();
            }

            SortFilterListView();

            // The flag is cleared before the empty-list handling below, so
            // JobNumberNavButton_Clicked is not blocked by this load.
            Busy.IsPageBusy = false;

            if (FilteredSubmittals.Count > 0)
            {
                // Waits 100 ms after ItemsSource is replaced before scrolling to the first row.
                await Task.Delay(100);

                SubmittalListView.ScrollTo(index: 0, position: ScrollToPosition.Center, animate: true);
            }

            // For an empty list: offline gives the no-internet alert, a null authentication result
            // gives the login failure alert, the default job opens the job picker, and any other
            // job gets an explanation alert.
            if (Submittals.Count == 0)
            {
                if (CDevice.IsDeviceConnectedToInternet())
                {
                    if ((await CAuthentication.GetAuthenticationResultOfLoggedInUser
                        (DependencyService.Get<IAuthenticator>().GetPlatformParameters())) == null)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage,
                                CPopup.GenericCancel);

                            return;
                        });
                    }
                    else
                    {
                        if (JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
                        {
                            JobNumberNavButton_Clicked(null, null);
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert("Where are my Submittals?",
                                    "We don't have any Submittals stored on your phone yet. Try again on wifi, once we manage to get the list it will be kept for" +
                                    " access on a slower connection. Images and PDFs will be stored for offline access after viewing them just once."
, CPopup.GenericCancel);

                                return;
                            });
                        }
                    }
                }
                else{
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);

                        return;
                    });
                }
            }
        }
        void RefreshListButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // Runs a forced refresh; the Busy.IsPageBusy argument is not read by the command, and
            // SetupPage makes its own busy check.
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
        /// <summary>
        /// Opens the sort and filter modal. PushModalAsync completes once the modal is shown, so
        /// IsPageBusy is cleared while the modal is still open; any change happens later in the
        /// completion callback.
        /// </summary>
        public async void HandleSortIconTap()
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            Busy.IsUserInModal = true;

            SortingCriteria.Job = JobNumberNavButton.Text;

            await Navigation.PushModalAsync(new SubmittalListSortPage(SortingCriteria,
                async () =>
                {
                    await Navigation.PopModalAsync(false);
                },
                async (item) =>
                {
                    // A null result leaves the current criteria and list unchanged.
                    CSortingCriteria CompletedSortingCriteria = (CSortingCriteria)item;

                    if (CompletedSortingCriteria != null)
                    {
                        SortingCriteria = CompletedSortingCriteria;
                        SortFilterListView();
                    }

                    return;
                }));

            Busy.IsPageBusy = false;
        }
        /// <summary>
        /// Works in three passes over Submittals: a case-insensitive text search, then sorting,
        /// then the exclusion filters from SortingCriteria. The result replaces FilteredSubmittals
        /// and is bound to the list.
        /// </summary>
        void SortFilterListView()
        {
            // A row matches when its spec reference, short consultant status or description
            // contains the search text. For example, "roof" matches the description "Roof
            // membrane".
            if (!string.IsNullOrWhiteSpace(SubmittalSearchBar.Text))
            {
                FilteredSubmittals =
                    new ObservableCollection<CSubmittalRevision>(
                        Submittals.FindAll(t =>
                        t.GetSpecReference().ToLower().Contains(SubmittalSearchBar.Text.ToLower()) ||
                        t.GetShortConsultantStatus().ToLower().Contains(SubmittalSearchBar.Text.ToLower()) ||
                        t.Description.ToLower().Contains(SubmittalSearchBar.Text.ToLower())));
            }
            else
            {
                FilteredSubmittals = new ObservableCollection<CSubmittalRevision>(Submittals);
            }

            // A sort type not listed here leaves the rows in storage order.
            switch (SortingCriteria.SortingType)
            {
                case CSortingCriteria.eSortingType.DatabaseID:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderBy(t => t.SubmittalRevisionID).ToList());
                    }
                    else
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderByDescending(t => t.SubmittalRevisionID).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderBy(o => o.SubmittalDisplayNumber).ToList());
                    }
                    else
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderByDescending(o => o.SubmittalDisplayNumber).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.ReturnedDueDate:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderBy(o => o.ReturnedDueDate).ToList());
                    }
                    else
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderByDescending(o => o.ReturnedDueDate).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Description:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderBy(o => o.Description).ToList());
                    }
                    else
                    {
                        FilteredSubmittals =
                            new ObservableCollection<CSubmittalRevision>(
                                FilteredSubmittals.OrderByDescending(o => o.Description).ToList());
                    }
                    break;
            }

            // Each active filter adds the IDs of the rows it rejects, so the filters combine as
            // AND. A row with the right company but an unselected consultant status is still
            // removed. An ID added twice makes no difference.
            List<int> FilteredIDs = new List<int>();

            bool IsFilterUsed = false;

            if (SortingCriteria.Company.CompanyName.Length > 0)
            {
                // The company match ignores case. SubmittalRevisionID.Value requires every row
                // checked here to have an ID.
                FilteredIDs.AddRange(
                    FilteredSubmittals.Where(t => t.ReceivedFromCompanyName.ToLower() != SortingCriteria.Company.CompanyName.ToLower())
                                      .Select(t => t.SubmittalRevisionID.Value).ToList());

                IsFilterUsed = true;
            }

            if (SortingCriteria.SubmittalConsultantStauses.Count > 0)
            {
                FilteredIDs.AddRange(
                    FilteredSubmittals.Where(t => !SortingCriteria.SubmittalConsultantStauses.Exists(x => x == t.ConsultantStatus))
                                      .Select(t => t.SubmittalRevisionID.Value).ToList());

                IsFilterUsed = true;
            }

            if (SortingCriteria.SubmittalTypes.Count > 0)
            {
                FilteredIDs.AddRange(
                    FilteredSubmittals.Where(t => !SortingCriteria.SubmittalTypes.Exists(x => x == t.SubmittalType))
                                      .Select(t => t.SubmittalRevisionID.Value).ToList());

                IsFilterUsed = true;
            }

            FilteredSubmittals =
                new ObservableCollection<CSubmittalRevision>(
                    FilteredSubmittals.Where(t => !FilteredIDs.Exists(x => x == t.SubmittalRevisionID)).ToList()
                );

            // ItemsSource has to be reassigned because FilteredSubmittals is a new object on every
            // pass.
            SubmittalListView.ItemsSource = FilteredSubmittals;

            // Orange marks only an active company, status or type filter; search text and sort
            // order alone leave the icon grey.
            if (IsFilterUsed)
            {
                SortIcon.TextColor = Color.Orange;
            }
            else
            {
                SortIcon.TextColor = Color.DarkGray;
            }
        }
        /// <summary>
        /// Opens the job picker modal. As with the sort modal, IsPageBusy is cleared once the modal
        /// is shown, so the SetupPage call in the callback is not blocked by this flag.
        /// </summary>
        async void JobNumberNavButton_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            Busy.IsUserInModal = true;

            await Navigation.PushModalAsync(new JobListPage(true, false,
                async () =>
                {
                    await Navigation.PopModalAsync(false);
                },
                async (item) =>
                {
                    CJob SelectedJob = (CJob)item;

                    if (SelectedJob != null)
                    {
                        // The chosen job is saved in Settings, so SetupPage falls back to it the
                        // next time the button shows nothing or the default job.
                        Settings.SetSelectedJobNumber(SelectedJob.JobNumber);
                        JobNumberNavButton.Text = SelectedJob.JobNumber;

                        // The company filter is cleared when the job changes; status and type
                        // filters stay as they are.
                        SortingCriteria.Company = new CCompany();

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            ShowLoadingIndicator();
                        }

                        // Loads cache first, without forcing an API fetch.
                        await SetupPage();

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            HideLoadingIndicator();
                        }
                    }

                    return;
                }));

            Busy.IsPageBusy = false;
        }
        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            // A return from either modal clears this flag.
            if (Busy.IsUserInModal)
            {
                Busy.IsUserInModal = false;
            }

            // With no valid job on the button, the user picks one from the stored jobs, or is sent
            // to the synchronize page when no jobs are stored.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                if (CJob.GetJobListFromStorage(false).Count > 0)
                {
                    JobNumberNavButton_Clicked(null, null);
                }
                else
                {
                    await DisplayAlert(CPopup.GenericErrorTitle,
                            "You don't have any jobs synchronized to your device. Please use the synchronize page first.",
                            CPopup.GenericCancel);

                    await Navigation.PushAsync(new Synchronize.SynchronizePage(false));
                }
            }
        }
    }
}
