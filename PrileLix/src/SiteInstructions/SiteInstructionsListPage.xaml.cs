/*
 * Lists the site instructions for the selected job in a collection view, with search, sort and
 * status filtering, refresh, and opening of each instruction's attached file. SetupPage loads
 * instructions from local storage and falls back to the API when storage is empty or older than 12
 * hours. It then pairs each instruction with its attachment, re-fetching attachments when none are
 * cached or a signed URL has expired. SortFilterListView rebuilds FilteredSiteInstructions from
 * SiteInstructions after every search, sort or reload and assigns the result as the ItemsSource.
 * Busy.IsPageBusy keeps loads, the sort picker and the job picker from overlapping, and
 * Busy.IsItemSelected does the same for item selections.
 */
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using Raygun4Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.SiteInstructions
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SiteInstructionsListPage : ContentPage
	{
		/// <summary>
		/// Exposed as properties because the constructor makes the page its own binding context.
		/// </summary>
		public ICommand SortIconTappedCommand { get; set; }
		public ICommand RefreshCommand { get; set; }

		/// <summary>
		/// Set only when a selection has a non-null attachment, just before the download starts.
		/// </summary>
		public CSiteInstruction LastSiteInstruction { get; set; } = new CSiteInstruction();
		/// <summary>
		/// The full, unfiltered list for the current job; SetupPage replaces it wholesale on every
		/// load.
		/// </summary>
		public List<CSiteInstruction> SiteInstructions { get; set; } = new List<CSiteInstruction>();
		/// <summary>
		/// Replaced rather than mutated on each filter pass, so SortFilterListView must reassign it
		/// to the list view's ItemsSource each time.
		/// </summary>
		public ObservableCollection<CSiteInstruction> FilteredSiteInstructions { get; set; } = new ObservableCollection<CSiteInstruction>();
		/// <summary>
		/// Starts sorted by document number with no status filter, so the sort icon starts grey.
		/// </summary>
		public CSortingCriteria SortingCriteria { get; set; } = new CSortingCriteria() { SortingType = CSortingCriteria.eSortingType.Document_Number };
		public CBusy Busy { get; set; } = new CBusy();

		public SiteInstructionsListPage()
		{
			InitializeComponent();

			SortIconTappedCommand = new Command(HandleSortIconTap);
			RefreshCommand = new Command(async () => 
			{ 
				await SetupPage(true);
			});

			// Not awaited because a constructor can't be async; the first load runs while
			// construction finishes.
			_ = SetupPage();

			this.BindingContext = this;
		}

		/// <summary>
		/// Opens the tapped instruction's file, then highlights that row orange and every other row
		/// white.
		/// </summary>
		async void SiteInstructionListView_ItemSelected(System.Object sender, Xamarin.Forms.SelectionChangedEventArgs e)
		{
			if (Busy.IsItemSelected == true)
				return;

			Busy.IsItemSelected = true;
			ShowLoadingIndicator();

			CollectionView SenderListView = (CollectionView)sender;
			CSiteInstruction SelectedSiteInstruction = (CSiteInstruction)SenderListView.SelectedItem;

			// This path releases the flag without clearing SelectedItem or changing row colours.
			if (SelectedSiteInstruction == null || SelectedSiteInstruction.DocumentAttachment == null)
			{
				HideLoadingIndicator();
				Busy.IsItemSelected = false;
				return;
			}

			LastSiteInstruction = SelectedSiteInstruction;

			CFileAttachment File = SelectedSiteInstruction.DocumentAttachment;

			// If permission is refused the download is skipped, but the selection is still cleared
			// and the row highlighted.
			if (await Permissions.RequestAsync<Permissions.StorageWrite>() == PermissionStatus.Granted)
			{
				// Scheduled synchronisation is paused for the download and restored after the
				// catch, so it comes back even when the download fails.
				var SyncScheduleValue = PrileLix.Settings.SynchronizeOnSchedule();
				PrileLix.Settings.SetSynchronizeOnSchedule(false);

				try
				{
					// A false result is turned into an exception so that failures share one path:
					// the alert and the Raygun report.
					var Response = await File.DownloadFromAPI(true);
					if (Response == false)
					{
						throw new Exception("Failed to download file");
					}
					
					DependencyService.Get<IFileUtility>().OpenFile(File.GetCachedFilePath(), File.MimeType);
				}
				catch (Exception ExceptionThrown)
				{
					await DisplayAlert("No File Found", "Please double check your internet connection and verify the file exists in the Portal.", CPopup.GenericCancel);
					RaygunClient.Current.Send(ExceptionThrown);
				}

				await Task.Delay(1000);

				PrileLix.Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
			}

			// Clearing the selection raises SelectionChanged again. That event returns at the
			// guard because IsItemSelected is still true.
			SenderListView.SelectedItem = null;

			//Reset all colours and then set selected site instruction colour to orange
			foreach (var Item in SiteInstructions)
			{
				if (Item.CollectionViewBackgroundColor != "White")
				{
					Item.CollectionViewBackgroundColor = "White";
					Item.TriggerAllPropertiesChanged();
				}
			}

			SelectedSiteInstruction.CollectionViewBackgroundColor = "Orange";
			SelectedSiteInstruction.TriggerAllPropertiesChanged();

			HideLoadingIndicator();
			Busy.IsItemSelected = false;
		}

		/// <summary>
		/// Also reached through RefreshCommand with ForceRefresh true, and from the job picker with
		/// false. Returns at once if another load holds the busy flag.
		/// </summary>
		private async Task SetupPage(bool ForceRefresh = false)
		{
			if (Busy.IsPageBusy == true)
				return;

			Busy.IsPageBusy = true;

			if (ForceRefresh == true)
			{
				SiteInstructionListView.ScrollTo(0, -1, ScrollToPosition.Center);
			}

			// The TextChanged handler ignores this change because IsPageBusy is already true, so
			// filtering runs only once, near the end.
			SiteInstructionSearchBar.Text = "";

			// An empty or default job number is replaced by the saved selection, or by the default
			// job if nothing is saved. An invalid result ends the load.
			if (string.IsNullOrEmpty(JobNumberNavButton.Text) || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
			{
				if(Settings.GetSelectedJobNumber().Length > 0)
				{
					JobNumberNavButton.Text = Settings.GetSelectedJobNumber();
				}
				else
				{
					JobNumberNavButton.Text = CJob.GetDefaultJob().JobNumber;
				}
			}

			if (CJob.IsValidJobNumber(JobNumberNavButton.Text) == false)
			{
				Busy.IsPageBusy = false;
				return;
			}

			List<CFileAttachment> FileAttachments = new List<CFileAttachment>();

			if (ForceRefresh == false)
			{
				SiteInstructions = await Task.Run(() => { return CSiteInstruction.GetFromStorage(new CSiteInstructionSearchCriteria() { Job = JobNumberNavButton.Text }); });
				// Freshness comes from the first stored item. For example, data fetched 13 hours
				// ago is older than now minus 12 hours, so a refresh is forced. An empty list
				// falls back to now, but Count == 0 forces the refresh anyway.
				var LastFetchDate = SiteInstructions.FirstOrDefault()?.LastAPIFetchDate ?? DateTime.Now;
				if (SiteInstructions.Count == 0 || LastFetchDate < DateTime.Now.AddHours(-12))
				{
					ForceRefresh = true;
				}
				else
				{
					// Cached attachments are read only on the fresh-cache path, so a forced
					// refresh always reaches the API attachment fetch below.
					FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria() { RecordType = CFileAttachment.eRecordType.SITE_INSTRUCTION, DocumentType = CFileAttachment.eDocumentType.ATTACHMENT, Job = JobNumberNavButton.Text });
				}
			}

			if (ForceRefresh == true)
			{
				// The API result isn't used directly; the list is reread from storage afterwards.
				await CSiteInstruction.GetFromAPI(JobNumberNavButton.Text, TimeSpan.FromSeconds(10));
				SiteInstructions = await Task.Run(() => { return CSiteInstruction.GetFromStorage(new CSiteInstructionSearchCriteria() { Job = JobNumberNavButton.Text }); });
			}

			if (SiteInstructions.Count > 0)
			{
				if (FileAttachments.Count == 0 || FileAttachments.Exists(t => t.SignedURLExpired == true))
				{
					// Uses a 5 second timeout and writes results to SQLite. An empty result falls
					// back to the cache, with a warning only if the cache has files.
					FileAttachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria() { RecordType = CFileAttachment.eRecordType.SITE_INSTRUCTION, DocumentType = CFileAttachment.eDocumentType.ATTACHMENT, Job = JobNumberNavButton.Text, WriteToSQLite = true, TimeoutLimit = TimeSpan.FromSeconds(5) });
					if (FileAttachments.Count == 0)
					{
						FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria() { RecordType = CFileAttachment.eRecordType.SITE_INSTRUCTION, DocumentType = CFileAttachment.eDocumentType.ATTACHMENT, Job = JobNumberNavButton.Text });
						if (FileAttachments.Count > 0)
						{
							await DisplayAlert("Slow Connection", "Your connection is not fast enough to download from the portal. The files available are those previously cached", CPopup.GenericCancel);
						}
					}
				}
			}

			foreach (var Item in SiteInstructions)
			{
				// Matches on RecordID equal to SiteInstructionID. Instructions with no match get a
				// blank CFileAttachment rather than null.
				Item.DocumentAttachment = FileAttachments.Where(t => t.RecordID == Item.SiteInstructionID).DefaultIfEmpty(new CFileAttachment()).FirstOrDefault();
			}

			SortFilterListView();

			// Released before the scroll delay and the alerts, so searching and sorting are
			// possible while they run.
			Busy.IsPageBusy = false;

			if(SiteInstructions.Count > 0)
			{
				// Waits 100 ms after ItemsSource is assigned, then scrolls to the first item.
				await Task.Delay(100);
				SiteInstructionListView.ScrollTo(0, -1, ScrollToPosition.Center);
			}

			// Explains an empty list, checking in order: no internet, then failed authentication,
			// then the default job (which opens the job picker), then a general message.
			if (SiteInstructions.Count == 0)
			{
				if (CDevice.IsDeviceConnectedToInternet() == false)
				{
					Device.BeginInvokeOnMainThread(async () => { await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoInternetMessage, CPopup.GenericCancel); });
				}
				else if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
				{
					Device.BeginInvokeOnMainThread(async () => { await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel); });
				}
				else if (JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
				{
					JobNumberNavButton_Clicked(null, null);
				}
				else
				{
					Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Where are my Site Instructions?", "We don't have any Site Instructions stored on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection. Images and PDFs will be stored for offline access after viewing them just once.", CPopup.GenericCancel); });
				}
			}
		}

		void RefreshListButton_Clicked(Object sender, EventArgs e)
		{
			// The argument is ignored by the command's lambda; SetupPage itself drops the refresh
			// when a load is running.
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
		/// The busy flag is released once the modal has been pushed, not when it closes. The apply
		/// callback replaces the criteria and re-filters.
		/// </summary>
		public async void HandleSortIconTap()
		{
			if (Busy.IsPageBusy == true)
				return;

			Busy.IsPageBusy = true;

			SortingCriteria.Job = JobNumberNavButton.Text;

			await Navigation.PushModalAsync(new SiteInstructionsListSortPage(SortingCriteria, new Action(async () =>
			{
				await Navigation.PopModalAsync(false);
			}), new Action<Object>(async (item) =>
			{
				var SortingCriteria = (CSortingCriteria)item;
				if (SortingCriteria != null)
				{
					// The local variable shadows the property, so this. is needed to store the new
					// criteria.
					this.SortingCriteria = SortingCriteria;
					SortFilterListView();
				}
			})));

			Busy.IsPageBusy = false;
		}

		private void SiteInstructionSearchBar_TextChanged(Object sender, TextChangedEventArgs e)
		{
			if (Busy.IsPageBusy == true)
				return;

			SortFilterListView();
		}

		/// <summary>
		/// Filters by search text, sorts, then drops items excluded by the status filter. An empty
		/// status list applies no status filter.
		/// </summary>
		private void SortFilterListView()
		{
			if(string.IsNullOrWhiteSpace(SiteInstructionSearchBar.Text) == false)
			{
				// Case-insensitive substring match on ListViewText or Description. For example,
				// "pump" matches "Replace Pump".
				FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(SiteInstructions.FindAll(t => t.ListViewText.ToLower().Contains(SiteInstructionSearchBar.Text.ToLower()) || t.Description.ToLower().Contains(SiteInstructionSearchBar.Text.ToLower())));
			}
			else
			{
				FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(SiteInstructions);
			}

			// Any other sorting type keeps the order from the search step.
			switch (SortingCriteria.SortingType)
			{
				case CSortingCriteria.eSortingType.Description:
					if (SortingCriteria.IsAscending == true)
					{
						FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.OrderBy(t => t.Description).ToList());
					}
					else
					{
						FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.OrderByDescending(t => t.Description).ToList());
					}
					break;
				case CSortingCriteria.eSortingType.Document_Number:
					if (SortingCriteria.IsAscending == true)
					{
						FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.OrderBy(o => o.ListViewText).ToList());
					}
					else
					{
						FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.OrderByDescending(o => o.ListViewText).ToList());
					}
					break;
				case CSortingCriteria.eSortingType.Date:
					if (SortingCriteria.IsAscending == true)
					{
						FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.OrderBy(o => o.Date).ToList());
					}
					else
					{
						FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.OrderByDescending(o => o.Date).ToList());
					}
					break;
			}

			var FilteredIDs = new List<int>();
			var HasSortItem = false;

			if(SortingCriteria.SiteInstructionStatuses.Count > 0)
			{
				// Collects the SQLiteID of every item whose Status is not among the chosen
				// statuses. With one status chosen, every item with a different status is removed.
				FilteredIDs.AddRange(FilteredSiteInstructions.Where(t => SortingCriteria.SiteInstructionStatuses.Exists(x => x == t.Status) == false).Select(t => t.SQLiteID.Value).ToList());
				HasSortItem = true;
			}

			FilteredSiteInstructions = new ObservableCollection<CSiteInstruction>(FilteredSiteInstructions.Where(t => FilteredIDs.Exists(x => x == t.SQLiteID.Value) == false).ToList());

			SiteInstructionListView.ItemsSource = FilteredSiteInstructions;

			// Orange marks an active status filter; grey means none.
			if (HasSortItem == true)
			{
				SortIcon.TextColor = Color.Orange;
			}
			else
			{
				SortIcon.TextColor = Color.DarkGray;
			}
		}

		/// <summary>
		/// Opens the job picker. A chosen job is saved to Settings, shown on the button and loaded
		/// from cache if fresh. The flag is released after the modal is pushed, so the reload
		/// inside the callback isn't blocked by it.
		/// </summary>
		async void JobNumberNavButton_Clicked(Object sender, EventArgs e)
		{
			if (Busy.IsPageBusy == true)
				return;

			Busy.IsPageBusy = true;

			await Navigation.PushModalAsync(new JobListPage(true, false, new Action(async () =>
			{
				await Navigation.PopModalAsync(false);
			}), new Action<Object>(async (item) =>
			{
				var Job = (CJob)item;
				if (Job != null)
				{
					PrileLix.Settings.SetSelectedJobNumber(Job.JobNumber);
					JobNumberNavButton.Text = Job.JobNumber;

					//Sometimes on button tap for iOS it doesn't show the loading indicator, hence adding it explicitly here.
					if (Device.RuntimePlatform == Device.iOS)
					{
						ShowLoadingIndicator();
					}

					await SetupPage();

					if (Device.RuntimePlatform == Device.iOS)
					{
						HideLoadingIndicator();
					}
				}
			})));

			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// With no valid job number, opens the job picker if any jobs are stored. Otherwise it
		/// shows an alert and pushes the synchronize page.
		/// </summary>
		protected override async void OnAppearing()
		{
			CDevice.IsOnAppearingAllowedToExecute = true;

			if (CJob.IsValidJobNumber(JobNumberNavButton.Text) == false)
			{ 
				if (CJob.GetJobListFromStorage(false).Count > 0)
				{
					JobNumberNavButton_Clicked(null, null);
				}
				else
				{
					await DisplayAlert(CPopup.GenericErrorTitle, "You don't have any jobs synchronized to your device. Please use the synchronize page first.", CPopup.GenericCancel);
					await Navigation.PushAsync(new Synchronize.SynchronizePage(false));
				}
			}
		}
	}
}
