/*
 * Shows the deficiencies or NCRs of the selected job, drawing them from local storage and giving
 * each one a preview image, then displays a searched, sorted and filtered copy. SetupPage fills
 * DeficiencyList with every record of the current job and PageType. SortFilterListView then builds
 * FilteredDeficiencyList from it, using the search text and SortingCriteria, and binds that copy
 * to the list view. The job picker, sort page and edit pages are pushed with callbacks that change
 * DeficiencyList or SortingCriteria and run SortFilterListView again. One CBusy instance stops
 * handlers from overlapping: IsPageBusy guards page-wide work and IsItemSelected guards item taps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Synchronize;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Punchlist
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeficiencyListPage : ContentPage
	{
        #region Private Variables and Properties
        /// <summary>
        /// Shared guard flags. Most handlers and SetupPage return at once while IsPageBusy is true,
        /// and every path that sets it also clears it.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        /// <summary>
        /// Holds the sort type, direction, company filter and status filter. The sort page's
        /// callback replaces the whole object, and choosing a job resets only Company, which
        /// SortFilterListView dereferences without a null check.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria();

        public ICommand SortIconTappedCommand { get; set; }
        #endregion

        #region Public Variables and Properties
        /// <summary>
        /// Chooses which record type SetupPage keeps and which titles and labels the constructor
        /// sets.
        /// </summary>
        public CDeficiency.eDeficiencyType PageType = CDeficiency.eDeficiencyType.DEFICIENCY;

        public ICommand RefreshCommand { get; set; }

        public CDeficiency LastDeficiency = new CDeficiency();

        /// <summary>
        /// Every record loaded for the current job and PageType. This is the source list and is
        /// never filtered itself; the new and edit callbacks insert into it or remove from it.
        /// </summary>
        public List<CDeficiency> DeficiencyList = new List<CDeficiency>();

        /// <summary>
        /// Derived display list. SortFilterListView replaces this collection instead of changing
        /// it, so it must also assign ListView.ItemsSource again.
        /// </summary>
        public ObservableCollection<CDeficiency> FilteredDeficiencyList = new ObservableCollection<CDeficiency>();
        #endregion

        #region Constructors
		public DeficiencyListPage (CDeficiency.eDeficiencyType pageType = CDeficiency.eDeficiencyType.DEFICIENCY)
		{
			InitializeComponent ();
            SortIconTappedCommand = new Command(HandleSortIconTap);
            // A forced refresh always asks the API for the project again, even when the cache is
            // recent.
            RefreshCommand = new Command(async () =>
            {
                await SetupPage(true);
            });

            PageType = pageType;
            DeficiencyListContentPage.Title = PageType == CDeficiency.eDeficiencyType.DEFICIENCY ? "Punchlist" : "NCRs";
            DeficiencySearchBar.Placeholder = PageType == CDeficiency.eDeficiencyType.DEFICIENCY ? "Search for a Deficiency" : "Search for an NCR";
            NewRecordButton.Text = PageType == CDeficiency.eDeficiencyType.DEFICIENCY ? "New Deficiency" : "New NCR";

            // The task is discarded. SetupPage runs synchronously until its first await, so the
            // job button text and the cleared search bar are set before BindingContext is
            // assigned.
            _ = SetupPage();

            BindingContext = this;
            
        }
        #endregion

        #region Private Events
        private void RefreshListButton_Clicked(object sender, EventArgs e)
        {
            // The lambda ignores this parameter. If the page is busy, SetupPage(true) simply
            // returns.
            RefreshCommand.Execute(Busy.IsPageBusy);
        }
        #endregion

        #region Public Methods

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
        /// Puts the current job into the criteria and opens the sort page as a modal. IsPageBusy is
        /// cleared once the modal has been pushed, not when it closes. A non-null result replaces
        /// SortingCriteria and refreshes the view without reloading storage.
        /// </summary>
        public async void HandleSortIconTap()
        {
            if(Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            SortingCriteria.Job = JobNumberNavButton.Text;
            await Navigation.PushModalAsync(new DeficiencyListSortPage(SortingCriteria, async () =>
            {
                await Navigation.PopModalAsync(false);
            }, async (item) =>
            {
                CSortingCriteria SelectedCriteria = (CSortingCriteria)item;

                if(SelectedCriteria != null)
                {
                    SortingCriteria = SelectedCriteria;
                    SortFilterListView();
                }
            }));

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Opens the job picker as a modal. On a pick, it saves the job number, shows it on the
        /// button, clears the company filter and reloads the page. The loading indicator is shown
        /// only on iOS.
        /// </summary>
        private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            Busy.IsUserInModal = true;

            await Navigation.PushModalAsync(new JobListPage(true, false, async () =>
            {
                await Navigation.PopModalAsync(false);
            }, async (item) =>
            {
                CJob SelectedJob = (CJob)item;
                if (SelectedJob != null)
                {
                    Settings.SetSelectedJobNumber(SelectedJob.JobNumber);
                    JobNumberNavButton.Text = SelectedJob.JobNumber;

                    SortingCriteria.Company = new Contacts.CCompany();

                    if (Device.RuntimePlatform == "iOS")
                    {
                        ShowLoadingIndicator();
                    }

                    // SetupPage leaves the button text alone here, because the text is neither
                    // empty nor the default job.
                    await SetupPage();

                    if (Device.RuntimePlatform == "iOS")
                    {
                        HideLoadingIndicator();
                    }
                }
            }));

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Ignored while busy. SetupPage sets the text to empty during a load, and that change
        /// would otherwise start a filter on a half-loaded list.
        /// </summary>
        private void DeficiencySearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            SortFilterListView();
        }

        /// <summary>
        /// Works in four stages: a search match, a sort, removal of records excluded by company or
        /// status, and a rebind. The search is a case-insensitive substring test on SearchText, so
        /// "pump" matches "Pump room leak". An empty or null search keeps every record.
        /// </summary>
        private void SortFilterListView()
        {
            if (DeficiencySearchBar.Text != null && DeficiencySearchBar.Text.Length > 0)
            {
                FilteredDeficiencyList = new ObservableCollection<CDeficiency>(DeficiencyList.Where(o => o.SearchText.ToLower().Contains(DeficiencySearchBar.Text.ToLower())));
            }
            else
            {
                FilteredDeficiencyList = new ObservableCollection<CDeficiency>(DeficiencyList);
            }

            // A sort type with no case here keeps the search order. Both the DatabaseID and
            // Document_Number sorts group by Synchronize first, and both fields follow the chosen
            // direction.
            switch (SortingCriteria.SortingType)
            {
                case CSortingCriteria.eSortingType.DatabaseID:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderBy(t => t.Synchronize).ThenBy(t => t.DeficiencyID).ToList());
                    }
                    else
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderByDescending(t => t.Synchronize).ThenByDescending(t => t.DeficiencyID).ToList());
                    }
                    break;

                case CSortingCriteria.eSortingType.Status:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderBy(o => o.StatusText).ToList());
                    }
                    else
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderByDescending(o => o.StatusText).ToList());
                    }
                    break;

                case CSortingCriteria.eSortingType.DateCreated:
                    if (SortingCriteria.IsAscending)
                    {
                        // Records created at the same moment are ordered by SQLiteID, so their
                        // order stays the same between runs.
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderBy(o => o.DateCreated).ThenBy(t => t.SQLiteID).ToList());
                    }
                    else
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderByDescending(o => o.DateCreated).ThenByDescending(t => t.SQLiteID).ToList());
                    }
                    break;

                case CSortingCriteria.eSortingType.Company:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderBy(t => t.SelectedCompany.CompanyName).ToList());
                    }
                    else
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderByDescending(t => t.SelectedCompany.CompanyName).ToList());
                    }
                    break;

                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderBy(t => t.Synchronize).ThenBy(t => t.DeficiencyIDLabel).ToList());
                    }
                    else
                    {
                        FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.OrderByDescending(t => t.Synchronize).ThenByDescending(t => t.DeficiencyIDLabel).ToList());
                    }
                    break;
            }

            // Collects the SQLiteIDs to drop. A record is dropped if it fails either filter. For
            // example, with Company 7 and statuses [Open], a company 3 record and a closed company
            // 7 record both go. An ID added twice does no harm.
            List<int> FilteredIDs = new List<int>();
            bool IsSortFiltered = false;

            if (SortingCriteria.Company.CompanyID > 0)
            {
                FilteredIDs.AddRange(FilteredDeficiencyList.Where(t => t.CompanyID != SortingCriteria.Company.CompanyID).Select(t => t.SQLiteID).ToList());
                IsSortFiltered = true;
            }

            if(SortingCriteria.DeficiencyStatuses.Count > 0)
            {
                FilteredIDs.AddRange(FilteredDeficiencyList.Where(t => !SortingCriteria.DeficiencyStatuses.Exists(x => x == t.Status)).Select(t => t.SQLiteID).ToList());
                IsSortFiltered = true;
            }

            FilteredDeficiencyList = new ObservableCollection<CDeficiency>(FilteredDeficiencyList.Where(t => !FilteredIDs.Exists(x => x == t.SQLiteID)).ToList());

            DeficiencyListView.ItemsSource = FilteredDeficiencyList;

            // The icon turns orange only when a company or status filter is active. Search text or
            // a sort direction alone keeps it dark gray.
            if (IsSortFiltered)
            {
                DeficiencySortIcon.TextColor = Color.Orange;
            }
            else
            {
                DeficiencySortIcon.TextColor = Color.DarkGray;
            }
        }

        /// <summary>
        /// Uses its own IsItemSelected flag rather than IsPageBusy. Setting SelectedItem to null
        /// further down raises this handler again, and the flag, still true at that point, makes
        /// that second call return at once.
        /// </summary>
        private async void DeficiencyListView_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            if(Busy.IsItemSelected)
            {
                return;
            }

            Busy.IsItemSelected = true;

            ShowLoadingIndicator();

            CollectionView SenderAsListView = (CollectionView)sender;
            CDeficiency SelectedDeficiency = (CDeficiency)SenderAsListView.SelectedItem;

            if(SelectedDeficiency == null)
            {
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }

            LastDeficiency = SelectedDeficiency;

            await Navigation.PushAsync(new DeficiencyEditPage(SelectedDeficiency, async () =>
            {
                await Navigation.PopAsync(false);
            }, async (item) =>
            {
                CDeficiency Deficiency = (CDeficiency)item;
                if (Deficiency != null)
                {
                    bool InsertedToTopOfList = false;

                    SelectedDeficiency.TriggerAllPropertiesChanged();
                    // If the edit page returns a record with a different SQLiteID, the record is
                    // treated as new and put at the top. A returned record marked Deleted is taken
                    // out of DeficiencyList.
                    if (SelectedDeficiency.SQLiteID != Deficiency.SQLiteID)
                    {
                        DeficiencyList.Insert(0, Deficiency);
                        InsertedToTopOfList = true;
                    }
                    if (Deficiency.Deleted)
                    {
                        DeficiencyList.Remove(Deficiency);
                    }

                    LastDeficiency = Deficiency;
                    SortFilterListView();

                    // Scrolls only to a newly added record that passed the current search and
                    // filters; otherwise ScrollTo would look for an item that is not in the view.
                    if (InsertedToTopOfList && FilteredDeficiencyList.Where(t => t.SQLiteID == Deficiency.SQLiteID).Count() > 0)
                    {
                        DeficiencyListView.ScrollTo(Deficiency, position: ScrollToPosition.Center, animate: true);
                    }
                }
            }));

            SenderAsListView.SelectedItem = null;

            // Runs once the edit page has been pushed. It clears every highlight before marking
            // the tapped record orange, so no more than one item of the filtered list stays
            // orange.
            foreach (CDeficiency Deficiency in FilteredDeficiencyList)
            {
                if (Deficiency.CollectionViewBackgroundColor != "White")
                {
                    Deficiency.CollectionViewBackgroundColor = "White";
                    Deficiency.TriggerAllPropertiesChanged();
                }
            }

            SelectedDeficiency.CollectionViewBackgroundColor = "Orange";
            SelectedDeficiency.TriggerAllPropertiesChanged();

            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }

        /// <summary>
        /// Before opening the editor, checks that the job's project is in storage; a ProjectID
        /// below 1 counts as not synced. The callback highlights the new record, puts it at the top
        /// of DeficiencyList and scrolls to it if the filters keep it.
        /// </summary>
        private async void NewDeficiencyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            if (CProject.GetProjectFromStorage(JobNumberNavButton.Text, true).ProjectID < 1)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "The selected project hasn't been synced. You can synchronize projects from the synchronize page.", CPopup.GenericCancel);
            }
            else
            {
                await Navigation.PushAsync(new DeficiencyEditPage(PageType, async () =>
                {
                    await Navigation.PopAsync(false);
                }, async (item) =>
                {
                    CDeficiency SelectedDeficiency = (CDeficiency)item;
                    if (SelectedDeficiency != null)
                    {
                        SelectedDeficiency.CollectionViewBackgroundColor = "Orange";

                        DeficiencyList.Insert(0, SelectedDeficiency);

                        LastDeficiency = SelectedDeficiency;
                        SortFilterListView();

                        if (FilteredDeficiencyList.Where(t => t.SQLiteID == SelectedDeficiency.SQLiteID).Count() > 0)
                        {
                            DeficiencyListView.ScrollTo(SelectedDeficiency, position: ScrollToPosition.Center, animate: true);
                        }
                    }
                }));
            }

            // Runs right after the push, before any callback, and clears the old highlights. The
            // record the callback adds is then the only orange one.
            foreach (CDeficiency Deficiency in FilteredDeficiencyList)
            {
                if (Deficiency.CollectionViewBackgroundColor != "White")
                {
                    Deficiency.CollectionViewBackgroundColor = "White";
                    Deficiency.TriggerAllPropertiesChanged();
                }
            }

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Picks the job, reloads the project from the API when asked to or when the cache is
        /// stale, reads the records on a background task, assigns preview images, then sorts and
        /// binds. It returns early when busy or when the job number is invalid.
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
                DeficiencyListView.ScrollTo(0, -1, ScrollToPosition.Center, animate: true);
            }

            DeficiencySearchBar.Text = "";

            // An empty or default button takes the saved job number if one exists; otherwise it
            // shows the default job.
            if (String.IsNullOrEmpty(JobNumberNavButton.Text) || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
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

            // Stops without loading. OnAppearing takes care of asking for a valid job.
            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                Busy.IsPageBusy = false;
                return;
            }

            // A cache older than 12 hours forces a refresh. For example, a LastCachedDate 13 hours
            // ago is earlier than Now minus 12 hours, so the API is called.
            if (!ForceRefresh)
            {
                if (CProject.GetProjectFromStorage(JobNumberNavButton.Text, false).LastCachedDate < DateTime.Now.AddHours(-12))
                {
                    ForceRefresh = true;
                }
            }

            // A freshly built HttpResponseMessage has status 200 OK. The Unauthorized message
            // further down can therefore appear only after a real API call.
            HttpResponseMessage APIResponse = new HttpResponseMessage();

            if (ForceRefresh)
            {
                APIResponse = await CProject.GetFromAPI(JobNumberNavButton.Text, TimeSpan.FromSeconds(10));
            }

            CProject Project = CProject.GetProjectFromStorage(JobNumberNavButton.Text, false);
            // The storage read runs off the UI thread and keeps only records whose Type matches
            // PageType.
            DeficiencyList = await Task.Run(() =>
            {
                List<CDeficiency> DeficiencyList = CDeficiency.GetFromStorage(new CDeficiencySearchCriteria()
                {
                    ProjectID = Project.ProjectID,
                    ProjectNumber = Project.ProjectNumber,
                    UseProjectSpecificIdentifier = Project.UseProjectSpecificIdentifier,
                });

                return DeficiencyList.Where(t => t.Type == PageType).ToList();
            });

            List<CDeficiencyImage> DeficiencyImageList = await CDeficiencyImage.GetDeficiencyImageListFromApi(JobNumberNavButton.Text);
            FilteredDeficiencyList = new ObservableCollection<CDeficiency>();
            // Image priority: first the server image matched by DeficiencyID (only when the ID is
            // above 0), then the first locally saved photo, then the no-image placeholder.
            foreach (CDeficiency Deficiency in DeficiencyList)
            {
                if (Deficiency.DeficiencyID > 0)
                {
                    CDeficiencyImage SavedDeficiencyImage = DeficiencyImageList.FirstOrDefault(o => o.DeficiencyID == Deficiency.DeficiencyID) ?? new CDeficiencyImage();
                    if (SavedDeficiencyImage.DeficiencyImageID > 0)
                    {
                        Deficiency.ImageAttachment = CFileAttachment.GetFileAttachmentImageFromAmazon(Settings.PUNCHLIST_PHOTO_URL, SavedDeficiencyImage.ImageGUID, 650, 0);
                    }
                    else if (Deficiency.DeficiencyImageList.Count > 0)
                    {
                        // Local photos live in the folder for the record's SQLiteID and are named
                        // after the image GUID with a .jpg ending.
                        string FullFilePath = CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(Deficiency.SQLiteID) + '/' + Deficiency.DeficiencyImageList.First().ImageGUID + ".jpg";
                        Deficiency.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(FullFilePath);
                    }
                    else
                    {
                        Deficiency.ImageAttachment = CFileAttachment.GetNoImageFileAttachment();
                    }
                }
                else if (Deficiency.DeficiencyImageList.Count > 0)
                {
                    string FullFilePath = CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(Deficiency.SQLiteID) + '/' + Deficiency.DeficiencyImageList.First().ImageGUID + ".jpg";
                    Deficiency.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(FullFilePath);
                }
                else
                {
                    Deficiency.ImageAttachment = CFileAttachment.GetNoImageFileAttachment();
                }

                FilteredDeficiencyList.Add(Deficiency);
            }

            // Builds FilteredDeficiencyList again from DeficiencyList, applying the search, sort
            // and filters.
            SortFilterListView();

            // IsPageBusy is released before the scroll pause and the empty-list checks, so neither
            // of them blocks other handlers.
            Busy.IsPageBusy = false;

            if (FilteredDeficiencyList.Count > 0)
            {
                // Waits 100 ms, then scrolls to item index 0 with group index -1.
                await Task.Delay(100);

                DeficiencyListView.ScrollTo(0, -1, ScrollToPosition.Center, animate: true);
            }

            // Works out why the list is empty. The first matching cause wins: no internet, no
            // signed-in user, the default job (which opens the job picker), an Unauthorized API
            // reply, and otherwise no data downloaded yet.
            if (DeficiencyList.Count == 0)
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
                else if(APIResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Where are my records?", "You do not have Punchlist modify access for Job #" + JobNumberNavButton.Text + ". Please contact your local Enterprise Systems Manager to have the access granted.", CPopup.GenericCancel);
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Where are my records?", "We don't have any downloaded on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection.", CPopup.GenericCancel);
                    });
                }
            }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Each time the page appears, it sets the device-wide OnAppearing flag and clears the
        /// modal flag. With no valid job, it opens the job picker if jobs are stored; otherwise it
        /// shows an alert and opens the synchronize page.
        /// </summary>
        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            if (Busy.IsUserInModal)
            {
                Busy.IsUserInModal = false;
            }

            if (!CJob.IsValidJobNumber(JobNumberNavButton.Text))
            {
                if (CJob.GetJobListFromStorage(false).Count > 0)
                {
                    JobNumberNavButton_Clicked(null, null);
                }
                else
                {
                    await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please use the synchronize page first.", CPopup.GenericCancel);
                    await Navigation.PushAsync(new SynchronizePage(false));
                }
            }
        }

        protected override void OnDisappearing()
        {
        }

        #endregion
    }
}
