/*
 * Lists the specification sections of the job shown on the job button, filters them by search
 * text, and either hands a tapped section back to the caller or downloads and opens its attached
 * document. SetupPage reads sections from local storage. It fetches them from the API when none
 * are stored or the stored set is over twelve hours old. It then links each section to an
 * attachment by matching RecordID to SectionID. Handlers share the Busy flags so that taps,
 * searches, refreshes and job picking stay out of a load in progress.
 */
using PrileLix.DependencyServices;
using PrileLix.Model;
using PrileLix.Synchronize;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Raygun4Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace PrileLix.Specifications
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SpecificationListPage : ContentPage
	{
		/// <summary>
		/// Runs SetupPage with a forced reload, so the storage freshness check is skipped.
		/// </summary>
		public ICommand RefreshCommand { get; set; }
		/// <summary>
		/// When true, a tapped section is returned through MessagingCenter instead of being opened,
		/// and the job button is disabled so the job cannot change.
		/// </summary>
		public bool IsSelectPage { get; set; }
		public CSpecSection LastSpec { get; set; } = new CSpecSection();
		/// <summary>
		/// The full list sorted by SectionNumber; the search filter always rebuilds from it.
		/// </summary>
		public List<CSpecSection> Specs { get; set; } = new List<CSpecSection>();
		/// <summary>
		/// Rebuilt as a new collection on each keystroke, so the list's ItemsSource has to be
		/// reassigned each time.
		/// </summary>
		public ObservableCollection<CSpecSection> FilteredSpecs { get; set; } = new ObservableCollection<CSpecSection>();
		/// <summary>
		/// IsPageBusy guards loading and job picking, IsItemSelected guards taps, and IsUserInModal
		/// marks the job picker as opened.
		/// </summary>
		public CBusy Busy { get; set; } = new CBusy();

		public SpecificationListPage( bool IsSelectPage = false)
		{
			InitializeComponent();

			this.IsSelectPage = IsSelectPage;

			if (IsSelectPage == true)
			{
				JobNumberNavButton.IsEnabled = false;
			}

			RefreshCommand = new Command(async () => {
				await SetupPage(true);
			});

			// A constructor cannot await, so the first load only starts here; its IsPageBusy flag
			// holds off search and refresh until it finishes.
			SetupPage();
			BindingContext = this;
		}

		private void SpecificationSearchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Skips filtering while loading, including the TextChanged that SetupPage itself
			// raises when it clears the search bar.
			if (Busy.IsPageBusy == true)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(SpecificationSearchBar.Text) == false)
			{
				// Case-insensitive substring match on number or description; for example "30 00"
				// matches section "03 30 00".
				FilteredSpecs = new ObservableCollection<CSpecSection>(Specs.FindAll(t => t.SectionNumber.ToLower().Contains(SpecificationSearchBar.Text.ToLower()) || t.Description.ToLower().Contains(SpecificationSearchBar.Text.ToLower())));
			}
			else
			{
				FilteredSpecs = new ObservableCollection<CSpecSection>(Specs);
			}

			SpecificationListView.ItemsSource = FilteredSpecs;
		}

		private async void SpecificationListView_ItemSelected(object sender, SelectionChangedEventArgs e)
		{
			// Drops repeat taps until the current one has finished.
			if (Busy.IsItemSelected == true)
			{
				return;
			}

			Busy.IsItemSelected = true;
			ShowLoadingIndicator();
			CollectionView SenderListView = (CollectionView)sender;
			CSpecSection SelectedSpecification = (CSpecSection)SenderListView.SelectedItem;

			if (IsSelectPage == true)
			{
				MessagingCenter.Send(this, "SpecificationSelected", SelectedSpecification);
				await Navigation.PopModalAsync(false);
			}
			else
			{
				// SetupPage gives every section at least an empty CFileAttachment, so most taps
				// reach the download, which decides whether a file exists.
				if (SelectedSpecification == null || SelectedSpecification.DocumentAttachment == null)
				{
					HideLoadingIndicator();
					Busy.IsItemSelected = false;
					return;
				}

				LastSpec = SelectedSpecification;
				CFileAttachment File = SelectedSpecification.DocumentAttachment;

				PermissionStatus status = await Permissions.RequestAsync<Permissions.StorageWrite>();
				if (status == PermissionStatus.Granted)
				{
					// Scheduled sync is paused during the download, and the saved value is
					// restored afterwards so the user's setting survives.
					bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
					Settings.SetSynchronizeOnSchedule(false);

					try
					{
						// A false result is turned into an exception so a failed download and any
						// thrown error share one alert and one Raygun report.
						if (await File.DownloadFromAPI(true) == false)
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
					Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
				}
				

				// Clearing the selection lets the same row be tapped again, since the handler runs
				// only on a selection change.
				SenderListView.SelectedItem = null;

				// Only the opened row stays highlighted: the others go back to white, and
				// TriggerAllPropertiesChanged refreshes their bindings.
				foreach (var item in Specs)
				{
					if (item.CollectionViewBackgroundColor != "White")
					{
						item.CollectionViewBackgroundColor = "White";
						item.TriggerAllPropertiesChanged();
					}
				}

				SelectedSpecification.CollectionViewBackgroundColor = "Orange";
				SelectedSpecification.TriggerAllPropertiesChanged();
			}

			HideLoadingIndicator();
			Busy.IsItemSelected = false;
		}

		private async Task SetupPage( bool ForceRefresh = false)
		{
			if (Busy.IsPageBusy == true)
			{
				return;
			}
			Busy.IsPageBusy = true;

			if (ForceRefresh == true)
			{
				SpecificationListView.ScrollTo(0, position: ScrollToPosition.Center, animate: true);
			}

			// Clearing the search ensures the newly loaded list is not shown through a stale
			// filter.
			SpecificationSearchBar.Text = "";

			// A blank button or the default job's placeholder is replaced by the saved job number
			// if one exists.
			if (string.IsNullOrEmpty(JobNumberNavButton.Text) == true || JobNumberNavButton.Text == CJob.GetDefaultJob().JobNumber)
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

			// With no valid job, loading stops and the list is left as it was; OnAppearing then
			// sends the user to the job picker.
			if (CJob.IsValidJobNumber(JobNumberNavButton.Text) == false)
			{
				Busy.IsPageBusy = false;
				return;
			}

			List<CFileAttachment> FileAttachments = new List<CFileAttachment>();

			if (ForceRefresh == false)
			{
				Specs = await Task.Run(() =>
				{
					List<CSpecSection> Items = CSpecSection.GetFromStorage(new CSpecSectionSearchCriteria
					{
						Job = JobNumberNavButton.Text
					});
					return Items.OrderBy(t => t.SectionNumber).ToList();
				});

				// Freshness is judged from the first section. For example, fetched 13 hours ago
				// means a refetch, and 11 hours ago means stored data is used.
				DateTime LastAPIFetchDate = Specs.FirstOrDefault()?.LastAPIFetchDate ?? DateTime.Now;

				if (Specs.Count == 0 || LastAPIFetchDate < DateTime.Now.AddHours(-12))
				{
					ForceRefresh = true;
				}
				else
				{
					//Just see if we have anything stored offline
					FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria
					{
						RecordType = CFileAttachment.eRecordType.SPEC_SECTION,
						DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
						Job = JobNumberNavButton.Text
					});
				}
			}

			if (ForceRefresh == true)
			{
				//Try to Fetch from Portal
				await CSpecSection.GetFromAPI(JobNumberNavButton.Text, TimeSpan.FromSeconds(10));

				Specs = await Task.Run(() =>
				{
					List<CSpecSection> Items = CSpecSection.GetFromStorage(new CSpecSectionSearchCriteria
					{
						Job = JobNumberNavButton.Text
					});
					return Items.OrderBy(t => t.SectionNumber).ToList();
				});
			}

			if (Specs.Count > 0)
			{
				// A forced reload leaves FileAttachments empty, so it always refetches
				// attachments; otherwise they are refetched only if any stored signed URL has
				// expired.
				if (FileAttachments.Count == 0 || FileAttachments.Exists(t => t.SignedURLExpired == true))
				{
					FileAttachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria
					{
						RecordType = CFileAttachment.eRecordType.SPEC_SECTION,
						DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
						Job = JobNumberNavButton.Text,
						WriteToSQLite = true,
						TimeoutLimit = TimeSpan.FromSeconds(5)
					});

					// If the five-second API call yields nothing, cached attachments are used, and
					// the slow-connection warning appears only when the cache has some.
					if (FileAttachments.Count == 0)
					{
						FileAttachments = CFileAttachment.GetFromStorage(new CFileAttachmentSearchCriteria
						{
							RecordType = CFileAttachment.eRecordType.SPEC_SECTION,
							DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
							Job = JobNumberNavButton.Text
						});

						if (FileAttachments.Count > 0)
						{
							await DisplayAlert("Slow Connection", "Your connection is not fast enough to download from the portal. The files available are those previously cached", CPopup.GenericCancel);
						}
					}
				}


				foreach (var Item in Specs)
				{
					// Takes the first attachment whose RecordID equals the SectionID, or a new
					// empty CFileAttachment when none matches.
					Item.DocumentAttachment = FileAttachments.Where(t => t.RecordID == Item.SectionID).DefaultIfEmpty(new CFileAttachment()).FirstOrDefault();
				}
			}

			// Binds the unfiltered list; the next search keystroke swaps in FilteredSpecs.
			SpecificationListView.ItemsSource = Specs;
			Busy.IsPageBusy = false;

			if (Specs.Count > 0)
			{
				// The short delay gives the view time to lay out the new items before scrolling.
				await Task.Delay(100);
				SpecificationListView.ScrollTo(0, position: ScrollToPosition.Center, animate: true);
			}

			// For an empty list, the first matching cause is shown: no internet, then failed
			// authentication, then the placeholder job (which opens the picker), and otherwise a
			// note about offline caching.
			if (Specs.Count == 0)
			{
				if (CDevice.IsDeviceConnectedToInternet() == false)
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
					// IsPageBusy was already cleared above, so the picker's busy guard lets this
					// call through.
					JobNumberNavButton_Clicked(null, null);
				}
				else
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						await DisplayAlert("Where are my Specifications?", "We don't have any Specifications stored on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection. Images and PDFs will be stored for offline access after viewing them just once.", CPopup.GenericCancel);
					});
				}
			}
		}

		private void RefreshListButton_Clicked(object sender, EventArgs e)
		{
			// The command's delegate ignores this parameter; SetupPage's own busy check is what
			// stops overlapping loads.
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

		private async void JobNumberNavButton_Clicked(object sender, EventArgs e)
		{
			if (Busy.IsPageBusy == true)
			{
				return;
			}
			Busy.IsPageBusy = true;

			Busy.IsUserInModal = true;
			// The await ends once the picker is shown, not when a job is chosen, so IsPageBusy is
			// cleared right after opening. The pick callback saves the job, updates the button and
			// reloads the list.
			await Navigation.PushModalAsync(new View.JobListPage(true, false, async () => {
				await Navigation.PopModalAsync(false);

			}, async (object item) => {
				CJob SelectedJob = (CJob)item;
				if (SelectedJob != null)
				{
					Settings.SetSelectedJobNumber(SelectedJob.JobNumber);
					JobNumberNavButton.Text = SelectedJob.JobNumber;
					ShowLoadingIndicator();
					await SetupPage();
					HideLoadingIndicator();
				}
			}));

			Busy.IsPageBusy = false;
		}

		protected override async void OnAppearing()
		{
			CDevice.IsOnAppearingAllowedToExecute = true;

			if (Busy.IsUserInModal == true)
			{
				Busy.IsUserInModal = false;
			}

			// Runs on every appearance. Without a valid job, the user is sent to the job picker if
			// jobs are stored, or else to the synchronize page after an alert.
			if (CJob.IsValidJobNumber(JobNumberNavButton.Text) == false)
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
	}
}
