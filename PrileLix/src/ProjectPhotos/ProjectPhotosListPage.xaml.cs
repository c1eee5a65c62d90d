/*
 * Lists project photos for the selected job, filtered by search text, job number and photo
 * categories and sorted by photo ID or date taken. SetupPage loads the full set into
 * ProjectPhotoList, and SortFilterListView rebuilds FilteredProjectPhotoList from it and binds
 * that to the list view. The search bar, the sort page's apply callback and the job picker all
 * feed this same path. Busy flags keep handlers from re-entering while navigation or loading runs.
 * ForceRefresh, set by edit-page callbacks, makes OnAppearing reload the list when the page shows
 * again.
 */
using FFImageLoading.Forms;
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using Shiny;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.ProjectPhotos {

    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ProjectPhotosListPage : ContentPage {

        public ICommand SortIconTappedCommand { get; set; }
        public ICommand RefreshCommand { get; set; }

        /// <summary>
        /// Full loaded set, replaced as a whole by SetupPage; deletes remove from this list and the
        /// filtered one so neither has to be reloaded.
        /// </summary>
        public List<CProjectPhoto> ProjectPhotoList = new List<CProjectPhoto>();

        /// <summary>
        /// Replaced by a new instance on each filter pass, so ItemsSource must be reassigned;
        /// removing from the bound instance updates the view directly.
        /// </summary>
        public ObservableCollection<CProjectPhoto> FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>();

        /// <summary>
        /// The sort page may hand back a different instance, which replaces this one.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria() {
            SortingType = CSortingCriteria.eSortingType.DateCreated
        };

        public CBusy Busy { get; set; } = new CBusy();

        /// <summary>
        /// Starts true so the first OnAppearing loads data; SetupPage clears it after loading.
        /// </summary>
        public bool ForceRefresh { get; set; } = true;

        #region ======== Constructors ========
        public ProjectPhotosListPage() {
            this.InitializeComponent();
            this.SortIconTappedCommand = new Command(this.HandleSortIconTap);
            this.RefreshCommand = new Command(async () => {
                await this.SetupPage();
            });
            // Bindings resolve against the page itself, such as its commands and Busy.
            BindingContext = this;
        }
        #endregion

        #region ======== Methods ========

        /// <summary>
        /// Stamps the current job into the criteria before opening the sort page. The apply
        /// callback swaps in the new criteria and re-filters without refetching.
        /// </summary>
        public async void HandleSortIconTap() {
                if (this.Busy.IsPageBusy) return;
                this.Busy.IsPageBusy = true;

                this.SortingCriteria.Job = this.JobNumberNavButton.Text;
                await Navigation.PushModalAsync(new ProjectPhotosListSortPage(this.SortingCriteria, 
                    async () => {
                        await Navigation.PopModalAsync(animated: false);
                    },
                    async (item) => {
                        // A null item is ignored and the current criteria stay.
                        CSortingCriteria newCriteria = (CSortingCriteria)item;
                        if (newCriteria != null) {
                            this.SortingCriteria = newCriteria;
                            this.SortFilterListView();
                        }
                    }
                ));

                this.Busy.IsPageBusy = false;
        }

        async void ProjectPhotosListView_ItemSelected(object sender, SelectedItemChangedEventArgs e) {

            // Also rejects the second ItemSelected raised when SelectedItem is reset below while
            // this flag is still set.
            if (this.Busy.IsItemSelected) return;
            this.Busy.IsItemSelected = true;

            this.ShowLoadingIndicator();

            ListView SenderAsListView = (ListView)sender;
            CProjectPhoto SelectedProjectPhoto = (CProjectPhoto)SenderAsListView.SelectedItem;

            // Null arrives when the selection is cleared, so the handler just unwinds its flags.
            if (SelectedProjectPhoto == null) {
                this.HideLoadingIndicator();
                this.Busy.IsItemSelected = false;
                return;
            }

            await Navigation.PushAsync(new ProjectPhotoEditPage(SelectedProjectPhoto, 
                async () => {
                await Navigation.PopAsync(animated: false);
            }, 
            async (item) => {
                // Saving only marks the list stale; the reload happens in OnAppearing once this
                // page is shown again.
                this.ForceRefresh = true;
            }));

            // Clearing the selection lets the same row be tapped again.
            SenderAsListView.SelectedItem = null;

            //reset the background color of all items in listview
            for (int i = 0; i < this.FilteredProjectPhotoList.Count; i++) {
                // Only rows not already white are changed and notified, which avoids raising
                // change events for every row.
                if (this.FilteredProjectPhotoList[i].CollectionViewBackgroundColor != "White") {
                    this.FilteredProjectPhotoList[i].CollectionViewBackgroundColor = "White";
                    this.FilteredProjectPhotoList[i].TriggerAllPropertiesChanged();
                }
            }

            //mark the project photo item as being the recently tapped item.
            SelectedProjectPhoto.CollectionViewBackgroundColor = "Orange";
            // The bound row only picks up the orange highlight of the last opened photo after its
            // change notification.
            SelectedProjectPhoto.TriggerAllPropertiesChanged();

            this.HideLoadingIndicator();
            this.Busy.IsItemSelected = false;
        }

        async void NewProjectPhotoButton_Clicked(object sender, EventArgs e) {

            if (this.Busy.IsPageBusy) return;
            this.Busy.IsPageBusy = true;

            // With no photo passed, the edit page is opened for a new one; the highlight is
            // cleared because no existing row was opened.
            await Navigation.PushAsync(new ProjectPhotoEditPage(
                async () => {
                    await Navigation.PopAsync(animated: false);
                },
                async (item) => {
                this.ForceRefresh = true;
                }));

            //reset the background color of all items in listview
            for (int i = 0; i < this.FilteredProjectPhotoList.Count; i++) {
                if (this.FilteredProjectPhotoList[i].CollectionViewBackgroundColor != "White") {
                    this.FilteredProjectPhotoList[i].CollectionViewBackgroundColor = "White";
                    this.FilteredProjectPhotoList[i].TriggerAllPropertiesChanged();
                }
            }

            this.Busy.IsPageBusy = false;
        }

        protected override bool OnBackButtonPressed() {
            Navigation.PopAsync();
            // Returning true stops the default back handling, since the page has already popped
            // itself.
            return true;
        }

        async void DeleteMenuItem_Clicked(object sender, EventArgs e) {

            // The busy flag is only set after the user confirms, so the dialog itself does not
            // block other handlers.
            if (this.Busy.IsPageBusy == true) return;
            
            bool result = await DisplayAlert(CPopup.GenericDialogTitle, "Do you really want to remove this project photo?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel);

            if (result == false) return;

            this.Busy.IsPageBusy = true;

            MenuItem ClickedMenuItem = (MenuItem)sender;
            // The menu item's CommandParameter carries the photo of the row it belongs to.
            CProjectPhoto Photo = (CProjectPhoto)ClickedMenuItem.CommandParameter;

            this.ProjectPhotoList.Remove(Photo);
            this.FilteredProjectPhotoList.Remove(Photo);
            // The photo is flagged with Deleted = 1 and saved through SaveProjectPhoto.
            Photo.Deleted = 1;
            Photo.SaveProjectPhoto();

            this.Busy.IsPageBusy = false;
        }

        /// <summary>
        /// When the button shows the default job number, JobNumber stays unset on the criteria.
        /// After loading, it re-filters, then clears Busy and ForceRefresh. An empty result is
        /// explained in order: no connection first, then no authentication result for the logged-in
        /// user, otherwise a plain empty-project message.
        /// </summary>
        public async Task SetupPage() {

            this.Busy.IsPageBusy = true;

            CProjectPhotosSearchCriteria Criteria = new CProjectPhotosSearchCriteria();
            Criteria.GetImageThumbnails = true;
            Criteria.GetPhotosFromApi = true;
            Criteria.FilterDeleted = true;

            if (this.JobNumberNavButton.Text != CJob.GetDefaultJob().JobNumber)
            {
                Criteria.JobNumber = this.JobNumberNavButton.Text;
            }

            this.ProjectPhotoList = await CProjectPhoto.GetProjectPhotoList(Criteria);

            this.SortFilterListView();
            this.Busy.IsPageBusy = false;
            this.ForceRefresh = false;

            if (this.ProjectPhotoList.Count == 0) {

                if (CDevice.IsDeviceConnectedToInternet() == false) {
                    // The alerts are posted to the main thread.
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                    });
                } else if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null) {
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                    });
                } else {
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert("Where are my project photos?", "You don't have any photos to view for the selected project.", CPopup.GenericCancel);
                    });
                }
            }
        }

        void RefreshListButton_Clicked(object sender, EventArgs e) {
            this.RefreshCommand.Execute(this.Busy.IsPageBusy);
        }

        public void ShowLoadingIndicator() {
            this.LoadingIndicator.IsVisible = true;
            this.LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator() {
            this.LoadingIndicator.IsVisible = false;
            this.LoadingIndicator.IsRunning = false;
        }

        void ProjectPhotosSearchBar_TextChanged(object sender, TextChangedEventArgs e) {
            // Typing during a load is ignored; SetupPage re-filters with the current search text
            // once the new data is in.
            if (this.Busy.IsPageBusy) return;
            this.SortFilterListView();
        }

        /// <summary>
        /// First it filters by search text, then sorts, then drops photos from other jobs or
        /// unselected categories, and finally binds the result. For example, the search "ROOF"
        /// keeps a photo whose SearchText is "North roof leak", because both sides are lowercased.
        /// </summary>
        void SortFilterListView() {

            if (this.ProjectPhotosSearchBar.Text != null && this.ProjectPhotosSearchBar.Text.Length > 0) {
                this.FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(this.ProjectPhotoList.Where(o => o.SearchText.ToLower().Contains(this.ProjectPhotosSearchBar.Text.ToLower())));
            } else {
                this.FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(this.ProjectPhotoList);
            }

            // Any other sorting type keeps the order from the search step.
            switch (SortingCriteria.SortingType) {
                case CSortingCriteria.eSortingType.DatabaseID:
                    if (SortingCriteria.IsAscending) {
                        this.FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(this.FilteredProjectPhotoList.OrderBy(t => t.PhotoID).ToList());
                    } else {
                        this.FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(this.FilteredProjectPhotoList.OrderByDescending(t => t.PhotoID).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.DateCreated:
                    if (SortingCriteria.IsAscending) {
                        this.FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(this.FilteredProjectPhotoList.OrderBy(o => o.DateTaken).ToList());
                    } else {
                        this.FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(this.FilteredProjectPhotoList.OrderByDescending(o => o.DateTaken).ToList());
                    }
                    break;
            }

            // A photo is keyed by its SQLiteID when that is positive, otherwise by its S3GUID. The
            // final pass below matches either key.
            List<String> FilteredIDs = new List<string>();
            bool IsSorting = false;

            // Job filtering applies only when a non-default job is selected, comparing against
            // each photo's ProjectNumber.
            if (Settings.GetSelectedJobNumber() != CJob.GetDefaultJob().JobNumber) {
                FilteredIDs.AddRange(FilteredProjectPhotoList.Where(t => t.ProjectNumber != Settings.GetSelectedJobNumber()).Select(t => t.SQLiteID > 0 ? t.SQLiteID.ToString() : t.S3GUID).ToList());
            }

            if (SortingCriteria.PhotoCategories.Count > 0) {
                // For example, with PhotoCategories holding only "Roof", every photo of another
                // category is keyed for removal.
                FilteredIDs.AddRange(FilteredProjectPhotoList.Where(t => !SortingCriteria.PhotoCategories.Exists(x => x == t.Category)).Select(t => t.SQLiteID > 0 ? t.SQLiteID.ToString() : t.S3GUID).ToList());
                // An active category filter turns the sort icon orange to signal that photos are
                // hidden.
                IsSorting = true;
            }

            FilteredProjectPhotoList = new ObservableCollection<CProjectPhoto>(FilteredProjectPhotoList.Where(t => !FilteredIDs.Exists(x => x == t.S3GUID || x == t.SQLiteID.ToString())).ToList());

            // The collection is a new instance, so it has to be rebound.
            this.ProjectPhotosListView.ItemsSource = FilteredProjectPhotoList;

            if (IsSorting) {
                this.SortIcon.TextColor = Xamarin.Forms.Color.Orange;
            } else {
                this.SortIcon.TextColor = Xamarin.Forms.Color.DarkGray;
            }
        }

        protected async override void OnAppearing() {
            CDevice.IsOnAppearingAllowedToExecute = true;
            // Settings holds the selected job, so the button follows changes made elsewhere before
            // any reload reads its text.
            this.JobNumberNavButton.Text = Settings.GetSelectedJobNumber();

            // Returning from the sort modal does not reload, since ForceRefresh stays false then.
            if (this.ForceRefresh == true) {
                await this.SetupPage();
            }
        }

        async void JobNumberNavButton_Clicked(object sender, EventArgs e) {
            if (this.Busy.IsPageBusy) return;
            this.Busy.IsPageBusy = true;

            await Navigation.PushModalAsync(new JobListPage(true, true,
                 async () => {
                     await Navigation.PopModalAsync(animated: false);
                 },
                 async (item) => {
                     // Any item that is not a CJob leaves the job and list unchanged. A chosen job
                     // is saved to Settings and the list reloads for it.
                     if (item is CJob job) {
                         Settings.SetSelectedJobNumber(job.JobNumber);
                         this.JobNumberNavButton.Text = job.JobNumber;
                         await this.SetupPage();
                     }
                 }));
            // This runs once the picker has been pushed, not when it closes; SetupPage, run later
            // from the callback, sets and clears the flag itself.
            this.Busy.IsPageBusy = false;
        }

        #endregion
    }
}
