/*
 * Lists the locally stored forms and lets the user search them, sort them, filter them by status
 * and open one. SetupPage loads forms into FormList, optionally keeping only those linked by
 * record relations. SortFilterListView builds FilteredFormList from FormList, the search text and
 * SortingCriteria, then binds it to the list view. OnAppearing runs SetupPage while ForceRefresh
 * is set. The Busy flags keep the search handler idle during loads and stop item selection from
 * re-entering itself.
 */
using PrileLix.Model;
using PrileLix.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyFormsListPage : ContentPage
    {
        /// <summary>
        /// Non-deleted forms from storage; search and status filtering never remove from it, they
        /// only build FilteredFormList.
        /// </summary>
        public List<CForm> FormList { get; set; } = new List<CForm>();
        /// <summary>
        /// Replaced by a new collection on each SortFilterListView call, so the list view is
        /// re-pointed through ItemsSource.
        /// </summary>
        public ObservableCollection<CForm> FilteredFormList { get; set; } = new ObservableCollection<CForm>();
        public CFormSearchCriteria Criteria { get; set; } = new CFormSearchCriteria();
        /// <summary>
        /// Set only by the record relation constructor; SetupPage then keeps just the child records
        /// of the relations matched by RecordRelationCriteria.
        /// </summary>
        public bool FilterByRecordRelations = false;

        public List<CRecordRelation> ParentRecordRelationList = new List<CRecordRelation>();
        public CRecordRelationSearchCriteria RecordRelationCriteria { get; set; } = new CRecordRelationSearchCriteria();
        /// <summary>
        /// SortFilterListView applies DateCreated by ordering on LastModifiedDate; the sort page's
        /// callback replaces this object.
        /// </summary>
        public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria { SortingType = CSortingCriteria.eSortingType.DateCreated };

        public ICommand SortIconTappedCommand { get; set; }
        public CBusy Busy { get; set; } = new CBusy();
        public ICommand RefreshCommand { get; set; }

        /// <summary>
        /// True at construction so the first OnAppearing loads the list; SetupPage clears it, and
        /// FormPage's callback sets it again.
        /// </summary>
        public bool ForceRefresh { get; set; } = true;

        public MyFormsListPage()
        {
            InitializeComponent();

            SortIconTappedCommand = new Command(HandleSortIconTap);
            RefreshCommand = new Command(async () => await SetupPage());
            BindingContext = this;
        }

        public MyFormsListPage(CFormSearchCriteria Criteria)
        {
            InitializeComponent();

            this.Criteria = Criteria;

            SortIconTappedCommand = new Command(HandleSortIconTap);
            RefreshCommand = new Command(async () => await SetupPage());
            BindingContext = this;
        }

        /// <summary>
        /// Criteria stays at its default here, so relation filtering runs on top of the default
        /// storage query.
        /// </summary>
        public MyFormsListPage(CRecordRelationSearchCriteria RecordRelationCriteria)
        {
            InitializeComponent();

            this.RecordRelationCriteria = RecordRelationCriteria;
            this.FilterByRecordRelations = true;

            SortIconTappedCommand = new Command(HandleSortIconTap);
            RefreshCommand = new Command(async () => await SetupPage());
            BindingContext = this;
        }

        private async void MyFormListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again while the flag is still set, so
            // that nested call returns here instead of opening a second page.
            if (Busy.IsItemSelected)
            {
                return;
            }
            Busy.IsItemSelected = true;
            ShowLoadingIndicator();

            ListView SenderAsListView = (ListView)sender;
            CForm SelectedForm = (CForm)SenderAsListView.SelectedItem;
            // A null selection is released without navigating, resetting the indicator and flag.
            if (SelectedForm == null)
            {
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }

            // The callback only marks the list stale; the reload happens in OnAppearing when this
            // page shows again.
            await Navigation.PushAsync(new FormPage(SelectedForm, async item => ForceRefresh = true, null));
            SenderAsListView.SelectedItem = null;

            //Find any orange forms and revert them to white
            foreach (CForm form in FilteredFormList)
            {
                if (form.CollectionViewBackgroundColor != "White")
                {
                    form.CollectionViewBackgroundColor = "White";
                    form.TriggerAllPropertiesChanged();
                }
            }

            //Set this item to be orange.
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

        /// <summary>
        /// The first callback closes the dialog without animation; the second applies a non-null
        /// returned criteria and re-sorts.
        /// </summary>
        public async void HandleSortIconTap()
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;

            await Navigation.PushModalAsync(new FormsListSortPage(SortingCriteria, async () => await Navigation.PopModalAsync(false), async item =>
            {
                CSortingCriteria SearchCriteria = (CSortingCriteria)item;
                if (SearchCriteria != null)
                {
                    SortingCriteria = SearchCriteria;
                    SortFilterListView();
                }
            }));
            Busy.IsPageBusy = false;
        }

        private void MyFormSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            SortFilterListView();
        }

        /// <summary>
        /// Rebuilds the visible list in three steps (text match, sort, status filter), then colors
        /// the sort icon orange only when a status filter is active.
        /// </summary>
        private void SortFilterListView()
        {
            // A form matches when its template name, details, location or status text contains the
            // text case-insensitively, or its LastModifiedDate as year-month-day contains it;
            // typing "Insp" keeps a form whose template name holds "inspection".
            if (MyFormSearchBar.Text != null && MyFormSearchBar.Text.Length > 0)
            {
                FilteredFormList = new ObservableCollection<CForm>(FormList.FindAll(o =>
                o.FormTemplate.TemplateName.ToLower().Contains(MyFormSearchBar.Text.ToLower()) ||
                o.MyFormsListPageDetails.ToLower().Contains(MyFormSearchBar.Text.ToLower()) || 
                o.LocationDisplayText.ToLower().Contains(MyFormSearchBar.Text.ToLower()) ||
                o.StatusText.ToLower().Contains(MyFormSearchBar.Text.ToLower()) ||
                (o.LastModifiedDate?.ToString("yyyy-MM-dd") ?? "").Contains(MyFormSearchBar.Text.ToLower())));
            }
            else
            {
                FilteredFormList = new ObservableCollection<CForm>(FormList);
            }

            // For any sorting type not handled here, the rejected-first order from SetupPage is
            // kept.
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
                // Ties on FormNumber are broken by LastModifiedDate in the same direction.
                case CSortingCriteria.eSortingType.Document_Number:
                    if (SortingCriteria.IsAscending)
                    {
                        FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.OrderBy(t => t.FormNumber).ThenBy(t => t.LastModifiedDate).ToList());
                    }
                    else
                    {
                        FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.OrderByDescending(t => t.FormNumber).ThenByDescending(t => t.LastModifiedDate).ToList());
                    }
                    break;
            }

            List<int> FilteredIDs = new List<int>();

            Boolean IsFiltered = false;
            // Forms whose Status is not among the chosen statuses are dropped below by SQLiteID;
            // with only REJECTED chosen, only rejected forms remain. An empty list keeps all.
            if (SortingCriteria.FormStatuses.Count > 0)
            {
                FilteredIDs.AddRange(FilteredFormList.Where(t => !SortingCriteria.FormStatuses.Exists(x => x == t.Status)).Select(t => t.SQLiteID.Value).ToList());
                IsFiltered = true;
            }

            FilteredFormList = new ObservableCollection<CForm>(FilteredFormList.Where(t => !FilteredIDs.Exists(x => x == t.SQLiteID)).ToList());

            MyFormListView.ItemsSource = FilteredFormList;
            if (IsFiltered)
            {
                SortIcon.TextColor = Color.Orange;
            }
            else
            {
                SortIcon.TextColor = Color.DarkGray;
            }
        }

        /// <summary>
        /// Loads non-deleted forms on a background task, rejected first and the rest newest first
        /// by SubmittedDate, falling back to LastModifiedDate.
        /// </summary>
        public async Task SetupPage()
        {
            Busy.IsPageBusy = true;
            FormList = await Task.Run(() => CForm.GetFromStorage(Criteria).Where(t => t.Deleted == false).
            OrderBy(t => t.Status == CForm.eStatus.REJECTED ? 1 : 2).
            ThenByDescending(t => t.SubmittedDate ?? t.LastModifiedDate).ToList());

            if(FilterByRecordRelations)
            {
                List<CRecordRelation> ParentRecordRelationList = CRecordRelation.GetFromStorage(RecordRelationCriteria);
                // Keeps a form only if some relation lists its SQLiteID as ChildRecordSQLiteID.
                FormList.RemoveAll(t => !ParentRecordRelationList.Exists(x => x.ChildRecordSQLiteID == t.SQLiteID));
            }

            SortFilterListView();
            Busy.IsPageBusy = false;
            ForceRefresh = false;

            // Also fires when the record relation filter removed every form.
            if(FormList.Count == 0)
            {
                await DisplayAlert(Settings.GenericErrorTitle, "There aren't any locally stored forms on your device. " +
                    "Please go to the synchronization page in order to synchronize your device.", Settings.GenericCancel);
            }
        }

        protected override async void OnAppearing()
        {
            try
            {
                // Removes any FormTemplateListPage from the main navigation stack; if the main
                // page is not a NavigationPage, mainPage is null and the resulting exception is
                // caught below.
                var mainPage = Application.Current.MainPage as NavigationPage;
                mainPage.Navigation.NavigationStack.Where(t => t.GetType() == typeof(FormTemplateListPage)).ToList().ForEach(t => mainPage.Navigation.RemovePage(t));
            }
            catch (Exception){};

            if (ForceRefresh)
            {
                await SetupPage();
            }
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
        private async void TemplateList_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new FormTemplateListPage());
        }

        private async void DeleteMenuItem_Clicked(object sender, EventArgs e)
        {
        }
    }
}
