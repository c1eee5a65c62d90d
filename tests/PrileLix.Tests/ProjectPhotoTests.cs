// Project photos and ITP items on the phone against the web API stand-in: the photo list of the selected job, its
// sort and filter, new photos uploaded at once or at the next Synchronize, opening and deleting them; the ITP items
// of the selected job and the form their verification template starts.
using System;
using System.Linq;
using System.Net.Http;
using PrileLix.Forms;
using PrileLix.ProjectPhotos;
using PrileLix.Quality;
using PrileLix.Utility;
using PrileLix.View;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    public class ProjectPhotoTests : FieldTest
    {
        static SQLite.SQLiteConnection Db => CSQLite.GetSQLiteConnectionObject();

        const string Logs = "Riverside Medical Centre | Daily Job Logs | 24-1001 | 2024-04-15";
        const string Library = "Northgate Public Library | Progress Report Photos | 24-1002 | 2024-04-12";
        const string Slab = "Riverside Medical Centre | Construction Photos | 24-1001 | 2024-04-11";

        /// <summary>
        /// Starting from no chosen job, the list shows all three photos newest first. It then
        /// searches, narrows to one job and refreshes offline and online.
        /// </summary>
        [Fact]
        public void The_list_shows_the_jobs_photos_searches_refreshes_and_says_why_it_is_empty()
        {
            // SignInAndSync leaves jobs on the phone but no job chosen, so Project Photos opens on
            // the photos of every job.
            SignInAndSync();
            Phone.Tap("Project Photos"); // no job chosen: every photo
            Assert.Equal(new[] { Logs, Library, Slab }, Rows("ProjectPhotosListView"));
            // The first row's thumbnail is a UriImageSource under DAILY_JOB_LOG_PHOTO_URL with the
            // _300.jpg ending. The test fetches it over HTTP to show that the server actually
            // serves that address.
            var thumbnail = (UriImageSource)((CProjectPhoto)Phone.Rows("ProjectPhotosListView")[0].BindingContext).ImageAttachment.ImagePreviewImageSource;
            Assert.StartsWith(Settings.DAILY_JOB_LOG_PHOTO_URL, thumbnail.Uri.ToString());
            Assert.EndsWith("_300.jpg", thumbnail.Uri.ToString());
            Assert.True(new HttpClient().GetAsync(thumbnail.Uri).GetAwaiter().GetResult().IsSuccessStatusCode);

            // The lower-case "progress" matches the category "Progress Report Photos", so the
            // search ignores case. Typing an empty string brings every row back.
            Phone.Type("ProjectPhotosSearchBar", "progress");
            Assert.Equal(new[] { Library }, Rows("ProjectPhotosListView"));
            Phone.Type("ProjectPhotosSearchBar", "");
            // Choosing job 24-1001 drops Library, which belongs to 24-1002. Logs (15 April) stays
            // above Slab (11 April).
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1001");
            Assert.Equal(new[] { Logs, Slab }, Rows("ProjectPhotosListView"));

            // An offline pull-to-refresh shows the no-internet popup and then leaves the list
            // empty rather than keeping the earlier rows. Once the network is back, a second pull
            // refills the list.
            Phone.Network(false);
            Phone.Pull("ProjectPhotosListView");
            Assert.Equal("Error: " + CPopup.NoInternetMessage, AlertText);
            Phone.Answer("OK");
            Assert.Empty(Rows("ProjectPhotosListView"));
            Phone.Network(true);
            Phone.Pull("ProjectPhotosListView");
            Assert.Equal(new[] { Logs, Slab }, Rows("ProjectPhotosListView"));
            // Each test ends by checking that the app raised no unhandled exception along the way.
            Assert.Empty(Phone.Crashes);
        }

        /// <summary>
        /// The sort icon turns orange while a category filter is on. Clearing the filter and
        /// sorting again turns it dark gray.
        /// </summary>
        [Fact]
        public void Sort_by_date_and_filter_by_category()
        {
            SignInAndSync();
            Phone.Tap("Project Photos");
            // Sorting ascending and ticking two categories leaves Slab (11 April) above Library
            // (12 April). Logs is dropped because Daily Job Logs was not ticked.
            Phone.Tap("SortIcon");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Filter By Category");
            ToggleRow("Progress Report Photos");
            ToggleRow("Construction Photos");
            Phone.Tap("Save");
            Phone.Tap("Apply");
            Assert.Equal(new[] { Slab, Library }, Rows("ProjectPhotosListView"));
            Assert.Equal(Color.Orange, Phone.Find<Label>("SortIcon").TextColor);

            Phone.Tap("SortIcon");
            Phone.Pick("SortOrderPicker", "Descending");
            Phone.Tap("Filter By Category");
            // Clear All unticks every category, so with Descending all three rows come back newest
            // first.
            Phone.Tap("Clear All");
            Phone.Tap("Save");
            Phone.Tap("Apply");
            Assert.Equal(new[] { Logs, Library, Slab }, Rows("ProjectPhotosListView"));
            Assert.Equal(Color.DarkGray, Phone.Find<Label>("SortIcon").TextColor);
            Assert.Empty(Phone.Crashes);
        }

        /// <summary>
        /// Save checks the fields in order: project, then category, then picture. Each error has to
        /// be answered with OK before the next field is filled in.
        /// </summary>
        [Fact]
        public void New_photos_are_checked_then_uploaded_at_once()
        {
            SignInAndSync();
            Phone.Tap("Project Photos");
            Phone.Tap("New Project Photo");
            Phone.Tap("Save");
            Assert.Equal("Error: You have to enter a project to save a project photo.", AlertText);
            Phone.Answer("OK");
            Phone.Tap("JobSelectionLabel");
            Phone.Select("JobsListView", "24-1001");
            Phone.Tap("Save");
            Assert.Equal("Error: You have to enter a category to save a project photo", AlertText);
            Phone.Answer("OK");
            Phone.Pick("CategoryPicker", "Daily Job Logs");
            // The picked date replaces the default one and appears as the date in the new rows.
            Phone.Date("PhotoDatePicker", new DateTime(2024, 4, 16));
            Phone.Tap("Save");
            Assert.Equal("Error: You have to upload a picture to save a project photo", AlertText);
            Phone.Answer("OK");
            Phone.Type("DescriptionEditor", "Crane lift, north side");
            // HandPhoto gives the next camera or library tap this image. One photo taken and one
            // picked make two separate photos, each with the same job, category, date and
            // description.
            Phone.HandPhoto(NewPhoto("#aa5500"));
            Phone.Tap("NewPhotoButton");
            Phone.HandPhoto(NewPhoto("#0055aa"));
            Phone.Tap("PickPhotoFromLibraryButton");
            Phone.Tap("Save");
            Assert.Equal("Success: Your project photo(s) have been successfully uploaded to the portal. ", AlertText);
            Phone.Answer("OK");

            // Uploading at once puts both photos on the server as two records, so two identical
            // rows appear in the list.
            Assert.Equal(2, Rows("ProjectPhotosListView").Count(r => r == "Riverside Medical Centre | Daily Job Logs | 24-1001 | 2024-04-16"));
            var uploaded = ServerGet("Jobs/GetPhotos").Where(p => (string)p["Description"] == "Crane lift, north side").ToList();
            Assert.Equal(2, uploaded.Count);
            Assert.All(uploaded, p => Assert.Equal(((int)CProjectPhoto.eCategory.Daily_Job_Logs, "24-1001"), ((int)p["Category"], (string)p["ProjectNumber"])));
            // Nothing waits on the phone after an immediate upload. The category just used is
            // remembered in Settings for the next new photo.
            Assert.Empty(Db.Table<CProjectPhoto>().ToList());
            Assert.Equal((int)CProjectPhoto.eCategory.Daily_Job_Logs, Settings.GetLastProjectPhotoCategory());
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void With_synchronize_for_new_photos_they_wait_on_the_phone_for_the_next_sync()
        {
            SignInAndSync();
            // Switching SynchronizePhotos on makes new photos wait in the local table until the
            // next Synchronize instead of being uploaded on Save.
            Phone.Tap("#1"); // the settings in the menu's title bar
            Phone.Toggle("SynchronizePhotos");
            Phone.Back();
            Open("Project Photos", "24-1002");
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1002");
            Phone.Tap("New Project Photo");
            Phone.Pick("CategoryPicker", "Inspection Photos");
            Phone.HandPhoto(NewPhoto("#336699"));
            Phone.Tap("NewPhotoButton");
            Phone.HandPhoto(NewPhoto("#993366"));
            Phone.Tap("PickPhotoFromLibraryButton");
            Phone.Tap("Save");
            Assert.StartsWith("Success: Your project photo(s) have been successfully saved in the app. Don't forget to Synchronize", AlertText);
            Phone.Answer("OK");
            // No date was picked, so both photos take today's date.
            string mine = "Northgate Public Library | Inspection Photos | 24-1002 | " + DateTime.Today.ToString("yyyy-MM-dd");
            Assert.Equal(2, Rows("ProjectPhotosListView").Count(r => r == mine));
            Assert.Equal(2, Db.Table<CProjectPhoto>().Count(p => p.IsMarkedForSynchronization));
            // A photo that was never uploaded is removed from the phone at once. This leaves one
            // waiting photo, which the Synchronize (1) button counts.
            Phone.LongPress("ProjectPhotosListView", "Inspection Photos");
            Phone.Answer("Delete");
            Phone.Answer("Yes"); // never uploaded: gone at once
            Assert.Equal(1, Rows("ProjectPhotosListView").Count(r => r == mine));
            Assert.Single(Db.Table<CProjectPhoto>().ToList());
            Phone.Back();

            Phone.Tap("Synchronize (1)");
            Phone.Tap("Start Syncing");
            Phone.Answer("OK");
            Phone.Back();
            // After the sync, the button carries no count, the local table is empty and exactly
            // one Inspection photo is on the server.
            Assert.Equal("Project Photos", Phone.Find<Button>("ProjectPhotosButton").Text);
            Assert.Empty(Db.Table<CProjectPhoto>().ToList());
            Assert.Single(ServerGet("Jobs/GetPhotos").Where(p => (int)p["Category"] == (int)CProjectPhoto.eCategory.Inspection_Photos));
            Assert.Empty(Phone.Crashes);
        }

        /// <summary>
        /// Two delete paths are checked. The page's Delete button removes the photo on the server
        /// at once, while a long press in the list only marks it for the next sync.
        /// </summary>
        [Fact]
        public void Photos_are_opened_previewed_and_deleted_from_the_list_or_their_page()
        {
            SignInAndSync();
            Phone.Tap("Project Photos");
            // An uploaded photo opens read-only, with no Remove button for its image.
            Phone.Select("ProjectPhotosListView", "Construction Photos");
            Assert.Equal("Level 2 slab pour", Phone.Find<Editor>("DescriptionEditor").Text);
            Assert.True(Phone.Find<Editor>("DescriptionEditor").IsReadOnly || !Phone.Find<Editor>("DescriptionEditor").IsEnabled); // uploaded: not editable
            Assert.DoesNotContain("Remove", string.Join(" ", Phone.Texts()));
            var photo = (CProjectPhoto)Phone.Rows("ProjectPhotosListView")[0].BindingContext;
            // The number the screen shows inside row 0 opens the preview. Its ImageURL is
            // PROJECT_PHOTO_URL plus the S3GUID plus ".jpg". The CachedImage then holds a
            // StreamImageSource, meaning downloaded bytes rather than a URI.
            Phone.Tap(At(@"row 0: \[(\d+)\]"));
            Assert.IsType<PhotoPreviewPage>(Phone.TopPage);
            Assert.Equal(Settings.PROJECT_PHOTO_URL + photo.S3GUID + ".jpg", photo.ImageAttachment.ImageURL); // downloaded, then shown
            Assert.IsType<StreamImageSource>(Phone.Visible<FFImageLoading.Forms.CachedImage>().Single().Source);
            Phone.Tap("#1"); // a tap on the photo closes it
            Phone.Tap("DeleteButton");
            Assert.Equal("Confirm: Are you sure you want to delete these project photo(s)?", AlertText);
            Phone.Answer("Yes"); // deleted on the server at once
            Assert.DoesNotContain(ServerGet("Jobs/GetPhotos"), p => (int)p["PhotoID"] == photo.PhotoID);

            // The long-press delete sets Deleted to 1 and IsMarkedForSynchronization on the local
            // row and hides it from the list. The server keeps the photo until the sync below,
            // after which only photo 903 remains.
            Phone.LongPress("ProjectPhotosListView", "Progress Report Photos");
            Phone.Answer("Delete");
            Assert.Equal("Confirm: Do you really want to remove this project photo?", AlertText);
            Phone.Answer("Yes"); // deleted on the server at the next sync
            Assert.Equal(new[] { Logs }, Rows("ProjectPhotosListView"));
            Assert.Equal(1, Db.Table<CProjectPhoto>().Count(p => p.Deleted == 1 && p.IsMarkedForSynchronization));
            Phone.Back();
            Phone.Tap("Synchronize (1)");
            Phone.Tap("Start Syncing");
            Phone.Answer("OK");
            Assert.Equal(new[] { 903 }, ServerGet("Jobs/GetPhotos").Select(p => (int)p["PhotoID"]));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void ITP_items_of_the_job_are_listed_searched_refreshed_and_start_their_verification_form()
        {
            SignInAndSync();
            // Opening ITP offline, with no items fetched yet, shows the no-internet error. Refresh
            // then fetches the job's two items and stores them locally with IDs 2201 and 2202.
            Phone.Network(false);
            Open("ITP", "24-1001");
            Assert.Equal("Error: " + CPopup.NoInternetMessage, AlertText);
            Phone.Answer("OK");
            Phone.Network(true);
            Phone.Tap("Refresh");
            Assert.Equal(new[]
            {
                "03 30 00 - 1:  | Concrete delivery tickets checked | Contractor H, Consultant W",
                "03 30 00 - 2:  | Rebar placement inspected before pour | Contractor H, Consultant W",
            }, Rows("ITPItemListView"));
            Assert.Equal(new[] { 2201, 2202 }, Db.Table<CITPItem>().ToList().Select(i => i.ItemID));

            // "REBAR" matches "Rebar placement", so the ITP search ignores case too.
            Phone.Type("ITPItemSearchBar", "REBAR");
            Assert.Equal(new[] { "03 30 00 - 2:  | Rebar placement inspected before pour | Contractor H, Consultant W" }, Rows("ITPItemListView"));
            // An item verified by a document opens nothing, and the list page stays on top. An
            // item with a verification template opens a FormPage with that template's title.
            Phone.Select("ITPItemListView", "Rebar placement"); // verified by a document, not a form
            Assert.IsType<ITPItemListPage>(Phone.TopPage);
            Phone.Type("ITPItemSearchBar", "");
            Phone.Select("ITPItemListView", "Concrete delivery");
            Assert.Equal("Concrete Pour Checklist", Assert.IsType<FormPage>(Phone.TopPage).Title);

            Phone.Back();
            Phone.Back();
            Phone.Network(false);
            // Items fetched under 12 hours ago are reused without asking the server again, so
            // going offline brings up no dialog.
            Phone.Tap("ITP"); // fetched less than 12 hours ago: kept on the phone, not asked for again
            Assert.Equal(2, Rows("ITPItemListView").Count);
            Assert.Null(Phone.OpenDialog);

            Phone.Network(true);
            // Switching to 24-1002 adds its item 2203 to the table while the two items of 24-1001
            // stay.
            Phone.Tap("24-1001"); // another job's items are stored beside this job's, which stay on the phone
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal(new[] { 2201, 2202, 2203 }, Db.Table<CITPItem>().ToList().Select(i => i.ItemID));
            Assert.Empty(Phone.Crashes);
        }
    }
}
