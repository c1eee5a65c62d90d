/*
 * Shows a modal list of jobs loaded from local storage, lets the user filter it by job number or
 * name, and handles a tap on a job. A tapped job is either handed back to the caller or saved as
 * the selected job number, then the page closes. Handing back uses the onSelected callback when
 * one was given, and otherwise sends a "JobPicked" MessagingCenter message. Each time the page
 * appears it reloads the list and clears the search, unless a device-wide flag asks it to skip
 * once. Busy stops a second tap from being handled while one is in progress.
 */
using PrileLix.Model;
using PrileLix.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class JobListPage : ContentPage
    {
        public CBusy Busy { get; set; } = new CBusy();
        public bool IsJobToBeReturned;
        private readonly Action onCancel;
        private readonly Action<Object> onSelected;

        List<CJob> JobList = new List<CJob>();
        List<CJob> FilteredJobList = new List<CJob>();

        public bool IsDefaultJobShown = true;

        public JobListPage(bool IsJobToBeReturned, bool IsDefaultJobShown)
        {
            InitializeComponent();
            this.IsJobToBeReturned = IsJobToBeReturned;
            this.IsDefaultJobShown = IsDefaultJobShown;
        }

        public JobListPage(bool IsJobToBeReturned, bool IsDefaultJobShown, Action onCancel, Action<Object> onSelected) : this(IsJobToBeReturned, IsDefaultJobShown)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        public async void GetJobList()
        {
            try
            {
                // Any load failure is swallowed, so JobList keeps its previous contents (empty on
                // first load) and the empty-list check below still runs.
                JobList = CJob.GetJobListFromStorage(IsDefaultJobShown);
            }
            catch (Exception) { }

            if (JobList.Count < 1)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "Unable to get any jobs. Try synchronizing your app on the sync page.", CPopup.GenericCancel);
                await Navigation.PopModalAsync(false);
            }

            JobsListView.ItemsSource = JobList;
        }

        protected override void OnAppearing()
        {
            // One-shot skip: when the flag is false it is reset to true and this appearance does
            // nothing, so the next appearance loads normally.
            if (CDevice.IsOnAppearingAllowedToExecute == false)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }
                
            GetJobList();
            JobSearchBar.Text = "";
        }

        void JobsListView_ItemSelected(System.Object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            var item = (CJob)((ListView)sender).SelectedItem;

            if (item == null)
            {
                Busy.IsPageBusy = false;
                return;
            }

            // When a job is to be returned, the callback takes priority over the message.
            // Otherwise the choice is persisted through Settings.
            if (IsJobToBeReturned == true)
            {
                if (onSelected != null)
                {
                    onSelected.Invoke(item);
                }
                else
                {
                    MessagingCenter.Send<JobListPage, CJob>(this, "JobPicked", item);
                }
            }
            else
                Settings.SetSelectedJobNumber(item.JobNumber);

            // The pop is not awaited, so Busy is cleared as soon as the pop starts rather than
            // when it finishes.
            Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        void BackButton_Clicked(System.Object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync(false);
        }

        void JobSearchBar_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            FilteredJobList = new List<CJob>();
            if (JobSearchBar.Text != null && JobSearchBar.Text.Length > 0)
            {
                // Number matches are added first, then name matches not already present, so each
                // job appears once. Matching ignores case through ToLower. Example: for "ab", a
                // job numbered "AB12" and named "Lab" is listed once, in the number group.
                FilteredJobList.AddRange(JobList.FindAll(o => o.JobNumber.ToLower().Contains(JobSearchBar.Text.ToLower())));
                FilteredJobList.AddRange(JobList.FindAll(o => !FilteredJobList.Contains(o) && o.JobName.ToLower().Contains(JobSearchBar.Text.ToLower())));
            }               
            else
                FilteredJobList = JobList;

            JobsListView.ItemsSource = FilteredJobList;
        }
    }
}
