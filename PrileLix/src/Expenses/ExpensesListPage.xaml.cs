/*
 * Shows the user's expenses in a list that reloads each time the page appears, filters them
 * locally by search text, and opens an edit page for a tapped row or for a new expense. SetupPage
 * fetches the expenses into ExpensesList, copies them into FilteredExpensesList and binds that
 * copy to the list view. The search handler rebuilds the filtered copy from ExpensesList without
 * fetching again. A shared CBusy object guards the handlers: IsPageBusy covers loading and adding,
 * and IsItemSelected covers selection and deletion.
 */
using PrileLix.DependencyServices;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Expenses
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpensesListPage : ContentPage
    {
        public ICommand RefreshCommand { get; set; }

        public List<CExpense> ExpensesList { get; set; } = new List<CExpense>();
        /// <summary>
        /// Replaced with a new collection on every load or search rather than changed in place, so
        /// each handler reassigns ItemsSource after building it.
        /// </summary>
        public ObservableCollection<CExpense> FilteredExpensesList { get; set; } = new ObservableCollection<CExpense>();
        
        public CBusy Busy { get; set; } = new CBusy();

        public ExpensesListPage()
        {
            InitializeComponent();

            // Refreshing runs the same full load that OnAppearing runs.
            RefreshCommand = new Command(async () => { await SetupPage(); });

            // The page is its own binding context, so XAML bindings resolve against the page's
            // properties.
            this.BindingContext = this;
        }

        private void ExpensesSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignored while loading, because ExpensesList is about to be replaced.
            if (Busy.IsPageBusy)
                return;

            if ( ExpensesSearchBar.Text != null && ExpensesSearchBar.Text.Length > 0 )
            {
                // Case-insensitive substring match on each expense's SearchText; typing "Taxi"
                // matches an expense whose SearchText is "Airport taxi ride".
                FilteredExpensesList = new ObservableCollection<CExpense>(
                   ExpensesList.Where(o => o.SearchText.ToLower().Contains(ExpensesSearchBar.Text.ToLower())));
            }
            else
            {
                FilteredExpensesList = new ObservableCollection<CExpense>(ExpensesList);
            }

            ExpensesListView.ItemsSource = FilteredExpensesList;
        }

        async void ExpensesListView_ItemSelected(System.Object sender, SelectedItemChangedEventArgs e)
        {
            // Drops a second tap while navigation or a delete prompt is still in progress.
            if (Busy.IsItemSelected)
                return;

            Busy.IsItemSelected = true;
            ShowLoadingIndicator();
            ListView listView = (ListView)sender;
            CExpense selectedExpense = (CExpense)listView.SelectedItem;

            // A null selection releases the guard and exits without navigating.
            if (selectedExpense == null)
            {
                HideLoadingIndicator();
                Busy.IsItemSelected = false;
                return;
            }
            // Cleared so the same row can be tapped again later; the ItemSelected event this
            // raises returns early because IsItemSelected is still set.
            listView.SelectedItem = null;

            await Navigation.PushAsync(new ExpenseEditPage(selectedExpense));

            HideLoadingIndicator();
            Busy.IsItemSelected = false;
        }

        async void NewExpenseButton_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            // Left set after the push, so repeated taps cannot open two edit pages; SetupPage
            // clears it when OnAppearing runs again.
            Busy.IsPageBusy = true;

             await Navigation.PushAsync(new ExpenseEditPage());
        }

        async void DeleteMenuItem_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Busy.IsItemSelected)
                return;

            Busy.IsItemSelected = true;

            if (await DisplayAlert(CPopup.GenericDialogTitle, "Do you really want to delete this expense?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel))
            {
                // The menu item carries its row's expense as its CommandParameter.
                CExpense selectedExpense = (CExpense)((MenuItem)sender).CommandParameter;
                // Deletion marks the expense deleted and sends it through the same upload path
                // used for saving.
                selectedExpense.IsDeleted = true;
                ShowLoadingIndicator();
                bool success = await selectedExpense.UploadExpense();
                HideLoadingIndicator();

                if (!success)
                    await DisplayAlert(CPopup.GenericErrorTitle, "Failed to delete your expense. This is probably due to a connectivity issue. If issue persists, please contact IT Helpdesk.", CPopup.GenericCancel);

                // Reloads whether the upload succeeded or failed.
                await SetupPage();
            }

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

        public async Task SetupPage()
        {
            Busy.IsPageBusy = true;

            // Empties the view while the fetch is running.
            ExpensesListView.ItemsSource = new List<CExpense>();

            var listFilterOptions = new CExpensesSearchCriteria();
            listFilterOptions.GetPhotosFromApi = true;
            listFilterOptions.FilterDeleted = true;

            List<CExpense> expensesList = await CExpense.GetExpensesList(listFilterOptions);
            ExpensesList = expensesList;
            FilteredExpensesList = new ObservableCollection<CExpense>( ExpensesList );
            ExpensesListView.ItemsSource = FilteredExpensesList;

            // Cleared before the empty-list checks, so the handlers respond while those alerts are
            // showing.
            Busy.IsPageBusy = false;

            // An empty result is explained in order: no connectivity first, then failed
            // authentication, and otherwise the user simply has no expenses.
            if (ExpensesList.Count == 0)
            {
                //To notify user if there is no connectivity
                if (!CDevice.IsDeviceConnectedToInternet())
                {
                    // The alert is posted to the main thread rather than awaited, so SetupPage
                    // returns without waiting for the user to dismiss it.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel);
                    });
                    return;
                }

                var authResult = await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters());
                // check if no auth
                if (authResult == null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                    });
                    return;
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Where are my expenses?", "You don't have any expenses to view.", CPopup.GenericCancel);
                    });
                }
            }
        }

        protected override async void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;

            await SetupPage();
        }
    }
}
