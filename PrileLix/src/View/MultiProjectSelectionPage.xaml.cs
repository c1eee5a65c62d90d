/*
 * Lets the user choose which locally stored projects feed the punchlist, keeping that choice in
 * Settings. SetupPage loads the stored projects, copies each saved selection onto the project with
 * the same ProjectID, drops saved entries that have no match, writes the pruned selection back and
 * binds the projects to ProjectStack. The search bar hides or shows projects through their
 * IsVisible flag, Save stores the checked projects and closes the page, and Clear All unchecks
 * them all. SetupPage, Save and Clear All share the Busy flag, so a call that arrives while
 * another is running returns without acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrileLix.Utility;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Punchlist;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiProjectSelectionPage : ContentPage
    {
        /// <summary>
        /// Every stored project shown on the page; each item's IsProjectSelected and IsVisible
        /// drive its row.
        /// </summary>
        public List<CProject> ProjectList { get; set; } = new List<CProject>();
        /// <summary>
        /// Selection loaded from Settings; SetupPage prunes it to the projects still present in
        /// ProjectList.
        /// </summary>
        public List<CProject> SelectedProjectList { get; set; } = new List<CProject>();

        /// <summary>
        /// Re-entry guard shared by setup, save and clear-all handlers.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        public MultiProjectSelectionPage()
        {
            InitializeComponent();
            SetupPage();
        }

        private async Task SetupPage()
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;

            ShowLoadingIndicator();

            // The false argument is passed through to storage as is; the same call runs again on
            // every pull-to-refresh.
            ProjectList = CProject.GetProjectListFromStorage(false);
            if (ProjectList.Count < 1)
            {
                // With no stored projects the user is told and the page is popped.
                await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any locally stored projects and you don't have an internet connection. Please check your device's internet connectivity. If this issue persists, contact IT Helpdesk.", CPopup.GenericCancel);
                await Navigation.PopAsync();
            }

            SelectedProjectList = Settings.GetSelectedPunchlistProjects();

            var invalidSelectedProjects = new List<CProject>();
            foreach (var Project in SelectedProjectList)
            {
                try
                {
                    // Find returns null when no stored project has this ProjectID, so setting the
                    // property throws and the catch marks the saved entry as invalid.
                    ProjectList.Find(o => o.ProjectID == Project.ProjectID).IsProjectSelected = Project.IsProjectSelected;

                }
                catch (Exception)
                {
                    invalidSelectedProjects.Add(Project);
                }
            }
            // Removal waits until after the loop because changing a list while a foreach walks it
            // throws.
            foreach (var invalidProject in invalidSelectedProjects)
            {
                SelectedProjectList.Remove(invalidProject);
            }
            // Writes the pruned selection back so entries for projects that no longer exist are
            // gone.
            Settings.SetSelectedPunchlistProjects(SelectedProjectList);
            BindableLayout.SetItemsSource(ProjectStack, ProjectList);

            BindingContext = this;

            HideLoadingIndicator();
            Busy.IsPageBusy = false;
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;


            // Keeps ProjectList order; for example, if projects A, B and C are listed and A and C
            // are checked, the saved list is A then C.
            var tempProjectList = new List<CProject>();
            foreach (CProject project in ProjectList)
            {
                if (project.IsProjectSelected)
                {
                    tempProjectList.Add(project);
                }
            }
            Settings.SetSelectedPunchlistProjects(tempProjectList);
            Navigation.PopAsync();

            Busy.IsPageBusy = false;
        }

        private void ClearAllButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }
            Busy.IsPageBusy = true;

            foreach (CProject project in ProjectList)
            {
                project.IsProjectSelected = false;
            }
            // A change to the search text raises TextChanged, which makes every project visible
            // again.
            ProjectSearchBar.Text = "";

            Busy.IsPageBusy = false;
        }

        private void ProjectSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The match is a case-insensitive substring of the name or the number; for example,
            // "ab" matches a project named "Lab 12". Empty or null text shows every project.
            if (ProjectSearchBar.Text != null && ProjectSearchBar.Text.Length > 0)
            {
                ProjectList.ForEach(t =>
                {
                    if (t.ProjectName.ToLower().Contains(ProjectSearchBar.Text.ToLower()) ||
                    t.ProjectNumber.ToLower().Contains(ProjectSearchBar.Text.ToLower()))
                    {
                        t.IsVisible = true;
                    }
                    else
                    {
                        t.IsVisible = false;
                    }
                });
            }
            else
            {
                ProjectList.ForEach(t =>
                {
                    t.IsVisible = true;
                });
            }
        }

        private async void ProjectListView_Refreshing(object sender, EventArgs e)
        {
            // SetupPage reloads the projects from storage and reapplies the saved selection, not
            // the unsaved toggles.
            await SetupPage();
        }

        private void ShowLoadingIndicator()
        {
            ProjectListView.IsRefreshing = true;
        }

        private void HideLoadingIndicator()
        {
            ProjectListView.IsRefreshing = false;
        }

        protected override async void OnAppearing()
        {
        }

        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            // Takes focus away from the search bar whenever a project switch is flipped.
            ProjectSearchBar.Unfocus();
        }
    }
}
