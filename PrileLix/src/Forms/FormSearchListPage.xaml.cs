/*
 * Shows a job's forms, loaded from local storage and synced with an API when needed, then filtered
 * by search text, sorted, and filtered by status. OnAppearing calls SetupPage while ForceRefresh
 * is set. SetupPage loads the forms, may upload pending forms and fetch new ones, then calls
 * SortFilterListView, which rebuilds FilteredFormList and hands it to the list view. Flags on Busy
 * stop handlers from running again while one is in progress. The FormPage and sort-page callbacks
 * feed results back through ForceRefresh and SortingCriteria.
 */
using PrileLix.Model;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FormSearchListPage : ContentPage
    {
        public ICommand SortIconTappedCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public List<CForm> FormList { get; set; } = new List<CForm>();
        public ObservableCollection<CForm> FilteredFormList { get; set; } = new ObservableCollection<CForm>();
        public CFormSearchCriteria Criteria { get; set; } = new CFormSearchCriteria();
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria() { SortingType = CSortingCriteria.eSortingType.DateCreated };
        public Utility.CBusy Busy { get; set; } = new Utility.CBusy();
        /// <summary>
        /// Starts true so the first OnAppearing loads data; SetupPage clears it, and only the
        /// FormPage callback sets it again.
        /// </summary>
        public bool ForceRefresh { get; set; } = true;

        public FormSearchListPage(CFormSearchCriteria Criteria)
        {
            this.InitializeComponent();

            this.Criteria = Criteria;
            SortIconTappedCommand = new Command(HandleSortIconTap);
            // Passing true makes SetupPage sync with the API however recent the stored forms are.
            RefreshCommand = new Command(async () =>
            {
                await SetupPage(true);
            });
            // The page is its own binding source, so the XAML can bind to the commands and
            // properties declared here.
            BindingContext = this;
        }

        private async void FormListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null further down raises this handler again; this flag makes
            // that nested call return at once.
            if (Busy.IsItemSelected)
            {
                return;
            }

            Busy.IsItemSelected = true;
            ShowLoadingIndicator();
            ListView SenderAsListView = (ListView)sender;
            CForm SelectedForm = (CForm)SenderAsListView.SelectedItem;

            if (SelectedForm == null)
            {
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }

            // The callback only marks the list as stale; the reload happens in OnAppearing when
            // this page shows again.
            await Navigation.PushAsync(new FormPage(SelectedForm, async (item) =>
            {
                ForceRefresh = true;
            }, null));
            // Clearing the selection lets the same row be tapped again later.
            SenderAsListView.SelectedItem = null;

            // Only one row stays orange: any earlier highlight is reset, and
            // TriggerAllPropertiesChanged pushes the new colour to the bound row.
            foreach (CForm F in FilteredFormList)
            {
                if (F.CollectionViewBackgroundColor != "White")
                {
                    F.CollectionViewBackgroundColor = "White";
                    F.TriggerAllPropertiesChanged();
                }
            }

            SelectedForm.CollectionViewBackgroundColor = "Orange";
            SelectedForm.TriggerAllPropertiesChanged();

            HideLoadingIndicator();
            Busy.IsItemSelected = false;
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

        public async void HandleSortIconTap()
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            SortingCriteria.Job = JobNumberNavButton.Text;
            // The busy flag is cleared once the modal has been pushed; OnAppearing also resets it.
            // The second callback gets the edited criteria.
            await Navigation.PushModalAsync(new FormsListSortPage(SortingCriteria, async () =>
            {
                await Navigation.PopModalAsync(false);
            }, async (item) =>
            {
                CSortingCriteria NewSortingCritera = (CSortingCriteria)item;
                // A null result keeps the current criteria and does not re-run the list.
                if (NewSortingCritera != null)
                {
                    SortingCriteria = NewSortingCritera;
                    SortFilterListView();
                }
            }));

            Busy.IsPageBusy = false;
        }
        private void FormSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While SetupPage runs it sets the search text to empty; this check keeps that change
            // from filtering a half-loaded list.
            if (Busy.IsPageBusy)
            {
                return;
            }

            SortFilterListView();
        }
        /// <summary>
        /// The list is rebuilt in three steps: search text, then sort order, then status filter.
        /// Each step makes a new collection, so FormList itself is never reordered.
        /// </summary>
        private void SortFilterListView()
        {
            if (FormSearchBar.Text != null && FormSearchBar.Text.Length > 0)
            {
                // The match ignores case for template name, details and status text. The date is
                // compared as yyyy-MM-dd text, so typing a year or a year-month prefix matches
                // forms last modified then.
                FilteredFormList = new ObservableCollection<CForm>(FormList.FindAll(o => o.FormTemplate.TemplateName.ToLower().Contains(FormSearchBar.Text.ToLower()) ||
                                                                                        o.MyFormsListPageDetails.ToLower().Contains(FormSearchBar.Text.ToLower()) ||
                                                                                        o.StatusText.ToLower().Contains(FormSearchBar.Text.ToLower()) ||
                                                                                    (o.LastModifiedDate?.ToString("yyyy-MM-dd") ?? "").Contains(FormSearchBar.Text.ToLower())));
            }
            else
            {
                FilteredFormList = new ObservableCollection<CForm>(FormList);
            }

            // Sorting types without a case here keep FormList's load order: rejected forms first,
            // then newest submitted or modified.
            switch (SortingCriteria.SortingType)
            {
                case CSortingCriteria.eSortingType.DateCreated:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.OrderBy(o => o.LastModifiedDate).ToList());
                    }
                    else
                    {
                        FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.OrderByDescending(o => o.LastModifiedDate).ToList());
                    }
                    break;
                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        // Forms with the same FormNumber are ordered by LastModifiedDate, in the
                        // same direction.
                        FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.OrderBy(t => t.FormNumber).ThenBy(t => t.LastModifiedDate).ToList());
                    }
                    else
                    {
                        FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.OrderByDescending(t => t.FormNumber).ThenByDescending(t => t.LastModifiedDate).ToList());
                    }
                    break;
            }

            List<int> FilteredIDs = new List<int>();
            bool ShowSortIconFiltered = false;

            // A non-empty FormStatuses list keeps only forms whose Status is in it; an empty list
            // means no status filter. For example, if FormStatuses holds only REJECTED, the IDs of
            // all other forms are collected for removal.
            if (SortingCriteria.FormStatuses.Count > 0)
            {
                FilteredIDs.AddRange(FilteredFormList.Where(t => !SortingCriteria.FormStatuses.Exists(x => x.Equals(t.Status))).Select(t => t.SQLiteID.Value).ToList());
                ShowSortIconFiltered = true;
            }
            // Forms are removed by SQLiteID. When no status filter is set, FilteredIDs is empty
            // and every form stays.
            FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.Where(t => !FilteredIDs.Exists(x => x == t.SQLiteID)).ToList());

            // FilteredFormList is replaced with a new instance and its setter raises no change
            // notice, so the list view is given the new list directly.
            FormListView.ItemsSource = FilteredFormList;

            // An orange icon shows that a status filter is hiding some forms.
            if (ShowSortIconFiltered)
            {
                SortIcon.TextColor = Color.Orange;
            }
            else
            {
                SortIcon.TextColor = Color.DarkGray;
            }
        }

        protected async override void OnAppearing()
        {
            // Clears a busy flag that may be left set, so the search bar and sort icon respond
            // again.
            Busy.IsPageBusy = false;

            if (Device.RuntimePlatform == Device.iOS)
            {
                await Task.Delay(100);
            }

            // HandleSortIconTap reads this text back into SortingCriteria.Job.
            JobNumberNavButton.Text = Criteria.Job;

            if (ForceRefresh)
            {
                await SetupPage(false);
            }
        }
        private async Task SetupPage(bool ForceSync)
        {
            Busy.IsPageBusy = true;
            // Busy is already set, so this reset does not trigger a filter through the TextChanged
            // handler.
            FormSearchBar.Text = "";
            // Storage is read on a background task. Rejected forms sort first, then the others,
            // newest first, by submitted date or, if there is none, last modified date.
            FormList = await Task.Run(() => CForm.GetFromStorage(Criteria).Where(t => !t.Deleted).OrderBy(t => t.Status == CForm.eStatus.REJECTED ? 1 : 2)
                                                .ThenByDescending(t => (t.SubmittedDate == null) ? t.LastModifiedDate : t.SubmittedDate).ToList());

            SQLiteConnection cn = Utility.CSQLite.GetSQLiteConnectionObject();
            cn.CreateTable<CFormTemplate>();
            // Without templates the sync is skipped and an alert is shown; whatever is already in
            // storage is still listed.
            if (cn.Table<CFormTemplate>().Count() == 0)
            {
                await DisplayAlert(Settings.GenericErrorTitle, "App is missing essential template data. Please go to the synchronization page in order to synchronize your device first.", Settings.GenericCancel);
            }
            else
            {
                // The date used is the first form's LastModifiedDate in load order, not
                // necessarily the latest one; 1900 stands in when the list is empty. A sync runs
                // if the list is empty, that date is more than 12 hours old, or ForceSync is set.
                // For example, if it is now 18:00, the threshold is 06:00, and a first form
                // modified at 05:00 triggers a sync.
                DateTime LatestFormDateTime = FormList.FirstOrDefault()?.LastModifiedDate ?? new DateTime(1900, 01, 01);
                DateTime Threshold = DateTime.Now;
                Threshold = Threshold.AddHours(-12);

                if ((FormList.Count == 0 || LatestFormDateTime < Threshold) || ForceSync)
                {
                    bool UploadFormsSuccess = true;
                    HttpResponseMessage TempResponse = new HttpResponseMessage();
                    // Pending forms for this job are uploaded before fetching. If any upload
                    // fails, the fetch is skipped, an alert is shown, and the list keeps the
                    // stored forms.
                    List<CForm> FormsToUpload = CForm.GetFromStorage(new CFormSearchCriteria() { PrepareDataForSync = true, Job = Criteria.Job });

                    foreach (CForm F in FormsToUpload)
                    {
                        TempResponse = await F.UploadToApi(true);
                        if (!TempResponse.IsSuccessStatusCode)
                        {
                            UploadFormsSuccess = false;
                        }
                    }

                    if (UploadFormsSuccess)
                    {
                        // After fetching, storage is read again with the same filter and order as
                        // the first load.
                        await CForm.GetFormsFromAPI(Criteria);
                        FormList = await Task.Run(() => CForm.GetFromStorage(Criteria).Where(t => !t.Deleted).OrderBy(t => t.Status == CForm.eStatus.REJECTED ? 1 : 2)
                                            .ThenByDescending(t => (t.SubmittedDate == null) ? t.LastModifiedDate : t.SubmittedDate).ToList());
                    }
                    else
                    {
                        await DisplayAlert(Settings.GenericErrorTitle, "Failed to Fetch New Forms. Try again by pulling to refresh", Settings.GenericCancel);
                    }
                }
            }

            // Runs on every path, so the view always shows the latest FormList with the current
            // search text and sorting.
            SortFilterListView();

            if (FormList.Count == 0)
            {
                await DisplayAlert(Settings.GenericErrorTitle, "We could not find any forms at this time. Please pull to refresh this list. If Forms are still missing please contact I.T Helpdesk.", Settings.GenericCancel);
            }
            Busy.IsPageBusy = false;
            // Cleared at the end, so returning to this page does not reload unless FormPage's
            // callback sets it again.
            ForceRefresh = false;
        }
        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
