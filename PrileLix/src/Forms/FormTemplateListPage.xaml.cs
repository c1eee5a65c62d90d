/*
 * Shows the active form templates of one category from local storage, filters them by name as the
 * user types, and opens a form for the tapped template. OnAppearing removes any MyFormsListPage
 * from the main navigation stack, clears the search, loads the templates on a background thread
 * and warns when there are none. A shared CBusy flag makes the handlers ignore input while a
 * navigation is running, and OnAppearing clears it once loading ends.
 */
using PrileLix.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FormTemplateListPage : ContentPage
    {
        public int NumberOfSubmittedForms { get; set; }
        public int CategoryID { get; set; }

        /// <summary>
        /// The full loaded list; the search handler derives FilteredFormTemplateList from it and
        /// never changes it.
        /// </summary>
        public List<CFormTemplate> FormTemplateList = new List<CFormTemplate>();
        public List<CFormTemplate> FilteredFormTemplateList = new List<CFormTemplate>();

        public CBusy Busy { get; set; } = new CBusy();

        public FormTemplateListPage()
        {
            InitializeComponent();
        }

        public FormTemplateListPage(int CategoryID)
        {
            this.CategoryID = CategoryID;
            InitializeComponent();
        }

        private void FormTemplateSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.FormTemplateSearchBar.Text != null && this.FormTemplateSearchBar.Text.Length > 0)
            {
                // Case-insensitive substring match, so typing "insp" keeps a template named "Site
                // Inspection".
                this.FilteredFormTemplateList = FormTemplateList.FindAll(o => o.TemplateName.ToLower().Contains(this.FormTemplateSearchBar.Text.ToLower()));
            }
            else
            {
                // Null or empty text shows every template, and the filtered field then points at
                // the same list object as FormTemplateList.
                this.FilteredFormTemplateList = FormTemplateList;
            }

            this.FormTemplateListView.ItemsSource = this.FilteredFormTemplateList;
        }

        private async void FormTemplateListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;


            // Clearing the selection lets the same row be tapped again; the selection event this
            // raises returns early because Busy is already set.
            this.FormTemplateListView.SelectedItem = null;
            CFormTemplate SelectedFormTemplate = (CFormTemplate)e.SelectedItem;

            // The JSON round trip hands FormPage a separate copy, so edits made there do not
            // change the template held in this list.
            await this.Navigation.PushAsync(new FormPage(JsonConvert.DeserializeObject<CFormTemplate>(JsonConvert.SerializeObject(SelectedFormTemplate)), null), true);

            Busy.IsPageBusy = false;
        }

        private void ShowLoadingIndicator()
        {
            this.FormTemplateListView.IsRefreshing = true;
        }

        private void HideLoadingIndicator()
        {
            this.FormTemplateListView.IsRefreshing = false;
        }

        protected async override void OnAppearing()
        {
            if (Busy.IsPageBusy) return;
            ShowLoadingIndicator();

            try
            {
                // If the main page is not a NavigationPage or the removal fails, the empty catch
                // skips the cleanup and loading still goes on.
                NavigationPage MainNavigationPage = App.Current.MainPage as NavigationPage;

                // ToList takes a snapshot first, so pages are removed without changing the stack
                // while it is being enumerated.
                MainNavigationPage.Navigation.NavigationStack
                .Where(t => t.GetType() == typeof(MyFormsListPage))
                .ToList()
                .ForEach((t) =>
                {
                    MainNavigationPage.Navigation.RemovePage(t);
                });
            }
            catch (Exception) { }


            this.FormTemplateSearchBar.Text = "";
            this.FormTemplateListView.ItemsSource = new List<CFormTemplate>();

            // Reading storage on the thread pool keeps the UI responsive; the await returns to the
            // page's context before the list is bound.
            FormTemplateList = await Task.Run(() =>
            {
                CFormTemplateSearchCriteria cSearchCriteria = new CFormTemplateSearchCriteria()
                {
                    CategoryID = this.CategoryID,
                    ActiveOnly = true
                };

                List<CFormTemplate> formTemplateList = CFormTemplate.GetFromStorage(cSearchCriteria);

                return formTemplateList;
            });

            Device.BeginInvokeOnMainThread(() =>
            {
                HideLoadingIndicator();
            });

            this.FormTemplateListView.ItemsSource = FormTemplateList;

            // An empty result means nothing has been synchronized yet for this category.
            if (FormTemplateList.Count == 0)
            {
                await DisplayAlert(Settings.GenericErrorTitle, "There aren't any locally stored forms on your device. Please go to the synchronization page in order to synchronize your device.", Settings.GenericCancel);
            }

            Busy.IsPageBusy = false;
        }

        private async void SynchronizeButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;

            await this.Navigation.PushAsync(new Synchronize.SynchronizePage(false));

            Busy.IsPageBusy = false;
        }

        private void MyFormsButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy) return;
            Busy.IsPageBusy = true;

            // PushAsync is not awaited here, so Busy is cleared at once rather than after the
            // push, unlike the synchronize button.
            this.Navigation.PushAsync(new MyFormsListPage());
               
            Busy.IsPageBusy = false;
        }
    }
}
