// Punchlist and NCRs on the phone against the web API stand-in: the list of the selected job, search, refresh,
// sort and filter, new and edited records with their areas, photos and NCR fields, and the upload at Synchronize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using PrileLix.CustomControls;
using PrileLix.Punchlist;
using PrileLix.Server;
using PrileLix.Utility;
using PrileLix.View;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    // What the tests of this area share: the number the screen shows for an element, and switching a row on.
    public abstract class FieldTest : PhoneTest
    {
        // "#N": the number the screen shows for what the pattern's group catches (elements without a name or text of their own).
        protected string At(string pattern)
        {
            // Phone.Screen() is the numbered text dump of what is visible. Only the first match
            // counts, and the pattern must capture the number in group 1.
            var match = System.Text.RegularExpressions.Regex.Match(Phone.Screen(), pattern);
            // On a miss, the assertion message carries the whole screen so the failing pattern can
            // be compared with it.
            Assert.True(match.Success, "no " + pattern + " on\n" + Phone.Screen());
            // For example, a match that captures 12 yields "#12", which Phone.Tap accepts like any
            // element name.
            return "#" + match.Groups[1].Value;
        }

        // Taps the switch of the list row that shows the text (multi-select pages).
        protected void ToggleRow(string text) => Phone.Tap(At(@"row \d+: " + text + @" \| \[(\d+)\]"));
    }

    /// <summary>
    /// Records are checked on screen as rows of number, status, company, date and title. They are
    /// also checked in the local SQLite tables and on the server through ServerGet.
    /// </summary>
    public class PunchlistTests : FieldTest
    {
        /// <summary>
        /// The tests read and even edit the app's tables directly to check what it saved, kept or
        /// removed.
        /// </summary>
        static SQLite.SQLiteConnection Db => CSQLite.GetSQLiteConnectionObject();

        /// <summary>
        /// The Punchlist list shows only Punchlist records and the NCRs list only NCRs. Both come
        /// from the chosen job.
        /// </summary>
        [Fact]
        public void The_list_shows_the_jobs_records_of_its_type_with_their_thumbnails()
        {
            SignInAndSync();
            Phone.Tap("Punchlist");
            // With no job chosen yet, Punchlist first opens the job list. Picking a job stores it
            // in Settings as the selected job.
            Assert.IsType<JobListPage>(Phone.TopPage); // no job chosen yet
            Phone.Select("JobsListView", "24-1001");

            Assert.Equal("24-1001", Settings.GetSelectedJobNumber());
            // The default order is newest first: 003 (10 April), 001 (8 April), 002 (2 April).
            Assert.Equal(new[]
            {
                "003 | New | Solid Pour Concrete | 2024-04-10 | Honeycombing at roof curb",
                "001 | Open | Acme Drywall Ltd. | 2024-04-08 | Drywall damage at lobby corner",
                "002 | Closed | Bright Spark Electric | 2024-04-02 | Missing cover plate in reception",
            }, Rows("DeficiencyListView"));
            // Row 1's thumbnail address is PUNCHLIST_PHOTO_URL plus the image GUID the server
            // lists for that record plus "_650.jpg". The test also fetches it to prove the address
            // works.
            var thumbnail = (UriImageSource)((CDeficiency)Phone.Rows("DeficiencyListView")[1].BindingContext).ImageAttachment.ImagePreviewImageSource;
            string image = (string)ServerGet("Punchlist/GetDeficiencyImages?DeficiencyGUID=deficiency-501")[0]["ImageGUID"];
            Assert.Equal(Settings.PUNCHLIST_PHOTO_URL + image + "_650.jpg", thumbnail.Uri.ToString());
            Assert.True(new HttpClient().GetAsync(thumbnail.Uri).GetAwaiter().GetResult().IsSuccessStatusCode);

            Phone.Back();
            Open("NCRs", "24-1001");
            Assert.Equal(new[] { "NCR-001 | Issued To Trade | Solid Pour Concrete | 2024-04-08 | Slab cylinder breaks below spec" }, Rows("DeficiencyListView"));
            Phone.Tap("JobNumberNavButton");
            // A job with no records of this type on the phone triggers the "Where are my records?"
            // alert instead of an empty list.
            Phone.Select("JobsListView", "24-1002"); // no NCR there
            Assert.Equal("Where are my records?: We don't have any downloaded on your phone yet. Try again on wifi, once we manage to get the list it will be kept for access on a slower connection.", AlertText);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void An_empty_list_says_why_and_offers_the_way_out()
        {
            // Signing in without a sync leaves no jobs on the phone. Punchlist then reports this,
            // and OK leads to the sync page, whose Start Syncing fills the job list.
            SignIn();
            Phone.Tap("Punchlist"); // nothing synchronized yet
            Assert.Equal("Error: You don't have any jobs synchronized to your device. Please use the synchronize page first.", AlertText);
            Phone.Answer("OK");
            Phone.Tap("Start Syncing");
            Phone.Answer("OK");
            Phone.Back();
            Assert.IsType<JobListPage>(Phone.TopPage); // jobs now, none chosen

            // Choosing a job offline whose records were never downloaded shows the no-internet
            // error.
            Phone.Network(false);
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal("Error: " + CPopup.NoInternetMessage, AlertText);
            Phone.Answer("OK");
            Phone.Back();

            Phone.Network(true);
            // Clearing the shared ADAL token cache ends the sign-in, so the next server call made
            // by NCRs fails with the authentication message.
            TokenCache.DefaultShared.Clear(); // the sign-in has lapsed
            Phone.Tap("NCRs");
            Assert.Equal("Error: " + CPopup.FailedAuthenticationMessage, AlertText);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Search_refresh_and_another_job()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            Phone.Type("DeficiencySearchBar", "bright spark");
            Assert.Equal(new[] { "002 | Closed | Bright Spark Electric | 2024-04-02 | Missing cover plate in reception" }, Rows("DeficiencyListView"));

            // The description is changed straight in the table to check that Refresh overwrites
            // local copies with the server's records. It restores record 504's text and clears the
            // search, giving 3 rows.
            Db.Execute("UPDATE tDeficiencies SET Description = 'changed here' WHERE DeficiencyID = 504");
            Phone.Tap("Refresh"); // the server's records again, the search cleared
            Assert.Equal(3, Rows("DeficiencyListView").Count);
            Assert.Equal("Blank cover plate missing at reception desk.", Db.Table<CDeficiency>().First(d => d.DeficiencyID == 504).Description);

            Phone.Tap("JobNumberNavButton");
            // Switching jobs reloads the list for 24-1002 and stores that job as the selected one
            // in Settings.
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal(new[] { "001 | New | Cool Air Mechanical | 2024-04-08 | Missing duct insulation" }, Rows("DeficiencyListView"));
            Assert.Equal("24-1002", Settings.GetSelectedJobNumber());
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Sort_and_filter_by_status_company_date_and_number()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            var icon = Phone.Find<Label>("DeficiencySortIcon");
            // Numbers takes the first space-separated word of each row, that is the record number,
            // in screen order.
            string Numbers() => string.Join(" ", Rows("DeficiencyListView").Select(r => r.Split(' ')[0]));
            void Sort(string by, string order)
            {
                Phone.Tap("DeficiencySortIcon");
                Phone.Pick("SortByPicker", by);
                Phone.Pick("SortOrderPicker", order);
                Phone.Tap("Apply");
            }
            Assert.Equal("003 001 002", Numbers()); // newest first
            Sort("Status", "Ascending");
            // Status sorts by its display text: Closed, New, Open gives 002, 003, 001. Company
            // descending reverses the alphabetical order of the three company names.
            Assert.Equal("002 003 001", Numbers()); // Closed, New, Open
            Sort("Company", "Descending");
            Assert.Equal("003 002 001", Numbers());
            Sort("Date Created", "Ascending");
            // Date Created ascending gives 2, 8 and 10 April, which is 002, 001, 003.
            Assert.Equal("002 001 003", Numbers());
            Sort("Doc Number", "Descending");
            Assert.Equal("003 002 001", Numbers());
            // Sorting alone leaves the icon dark gray. Only an active filter turns it orange.
            Assert.Equal(Color.DarkGray, icon.TextColor);

            Phone.Tap("DeficiencySortIcon");
            Phone.Tap("Filter By Company");
            // The company filter is a single choice from GenericListView, and "-- Clear Selection
            // --" removes it again.
            Phone.Select("GenericListView", "Solid Pour Concrete");
            Phone.Tap("Apply");
            Assert.Equal("003", Numbers());
            Assert.Equal(Color.Orange, icon.TextColor);

            Phone.Tap("DeficiencySortIcon");
            Phone.Tap("Filter By Company");
            Phone.Select("GenericListView", "-- Clear Selection --");
            // The status filter is a multi-select page. After Save, the sort page shows how many
            // statuses were ticked, here "1 Items Selected".
            Phone.Tap("Filter By Status");
            ToggleRow("Open");
            Phone.Tap("Save");
            Assert.Equal("1 Items Selected", Phone.Texts().Single(t => t.EndsWith("Selected")));
            Phone.Tap("Apply");
            Assert.Equal("001", Numbers()); // Open only
            Assert.Equal(Color.Orange, icon.TextColor);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void New_needs_the_project_on_the_phone_and_each_jobs_project_stays_there_offline()
        {
            SignInAndSync();
            // A new record needs the job's project, with its areas, stored on the phone. Offline,
            // with 24-1002's project never fetched, New Deficiency is refused.
            Phone.Network(false);
            Open("Punchlist", "24-1002");
            Phone.Answer("OK"); // no internet
            Phone.Tap("New Deficiency");
            Assert.Equal("Error: The selected project hasn't been synced. You can synchronize projects from the synchronize page.", AlertText);
            Phone.Answer("OK");

            Phone.Network(true);
            // Refreshing online stores 24-1002's project. Visiting 24-1001 stores its project too,
            // and both projects stay when the phone goes offline again.
            Phone.Tap("Refresh");
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1001");
            Phone.Network(false);
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal(new[] { "001 | New | Cool Air Mechanical | 2024-04-08 | Missing duct insulation" }, Rows("DeficiencyListView"));
            Assert.Equal(new[] { "24-1001", "24-1002" }, Db.Table<CProject>().ToList().Select(p => p.ProjectNumber).OrderBy(n => n));
            // Offline, the stored project still drives the edit page, which shows the project's
            // own area names such as Zone.
            Phone.Tap("New Deficiency");
            Assert.Equal("Deficiency Edit", Phone.TopPage.Title);
            Assert.Contains("Zone", Phone.Texts()); // the project's own areas
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void A_new_deficiency_is_saved_with_its_fields_areas_and_photo_and_saved_again_keeps_the_photo()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            // Every field type is filled in: text, two list picks, status, an area level, a number
            // and a decimal, plus one camera photo.
            Phone.Tap("New Deficiency");
            Phone.Type("TitleEntry", "Cracked floor tile");
            Phone.Tap("CostCodeLabel");
            Phone.Select("GenericListView", "Gypsum Board");
            Phone.Tap("CompanyLabel");
            Phone.Select("GenericListView", "Bright Spark Electric");
            Phone.Pick("StatusPicker", "Issued To Trade");
            Phone.Pick("Level", "Level 2");
            Phone.Type("DescriptionEditor", "Tile cracked by the lift");
            Phone.Type("ScheduleImpactDaysEntry", "3");
            Phone.Type("CostEstimateEntry", "250.5");
            Phone.HandPhoto(NewPhoto("#c04040"));
            Phone.Tap("NewPhotoButton");
            Phone.Tap("Save");
            Assert.Equal("Success: Your Deficiency has been saved.", AlertText);
            Phone.Answer("OK");

            // A record not yet uploaded shows "Unsynchronized" in place of its number and today's
            // date. It sits at the top as the newest.
            Assert.Equal($"Unsynchronized | Issued To Trade | Bright Spark Electric | {DateTime.Today:yyyy-MM-dd} | Cracked floor tile", Rows("DeficiencyListView")[0]);
            // DeficiencyID 0 marks a record that exists only on the phone, and Synchronize flags
            // it for upload. CostCode "09-250" comes from the picked cost code entry, and
            // CostEstimate is a decimal, so "250.5" must parse as 250.5m.
            var saved = Db.Table<CDeficiency>().Single(d => d.DeficiencyID == 0);
            Assert.True(saved.Synchronize);
            Assert.Equal(("09-250", 302, CDeficiency.eDeficiencyStatus.ISSUED_TO_TRADE, 3, 250.5m),
                (saved.CostCode, saved.CompanyID, saved.Status, saved.ScheduleImpactDays.Value, saved.CostEstimate));
            // Area items and images point at the local record through its SQLiteID, not its
            // DeficiencyID, which is still 0. Area 111 is the Level area.
            Assert.Equal("Level 2", Db.Table<CAreaItem>().Single(i => i.DeficiencyID == saved.SQLiteID && i.AreaID == 111).DisplayName);
            var image = Db.Table<CDeficiencyImage>().Single(i => i.DeficiencyID == saved.SQLiteID);
            // The photo file is named by ImageGUID and stored in the folder for the record's
            // SQLiteID.
            string file = CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(saved.SQLiteID) + "/" + image.ImageGUID + ".jpg";
            Assert.True(File.Exists(file));

            // Reopening the record loads it back from the tables. Saving it again must keep the
            // photo file and still leave one image.
            Phone.Back(); // read again from the phone's storage, then saved again
            Phone.Tap("Punchlist (1)");
            Phone.Select("DeficiencyListView", "Unsynchronized");
            Phone.Tap("Save");
            Phone.Answer("OK");
            Assert.True(File.Exists(file));
            Phone.Select("DeficiencyListView", "Unsynchronized");
            Assert.Single(Phone.Rows("ImagesListView"));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void An_NCR_keeps_disposition_root_cause_action_and_closure_sign_offs()
        {
            SignInAndSync();
            Open("NCRs", "24-1001");
            Phone.Tap("New NCR");
            // A new NCR shows four closure date pickers, all with null dates, so their
            // placeholders show.
            Assert.Equal(new DateTime?[4], Phone.Visible<DatePickerCtrl>().Select(d => d.Date)); // the closure dates show their placeholders
            Phone.Pick("DispositionPicker", "Repair/Rework");
            // The root cause editor stays hidden until RootCauseCheckBox is switched on.
            Assert.DoesNotContain(Phone.Visible<Editor>(), e => e.StyleId == "RootCauseAnalysisEditor");
            Phone.Toggle("RootCauseCheckBox");
            Phone.Type("RootCauseAnalysisEditor", "Wrong mix delivered");
            Phone.Type("CorrectivePreventativeActionEditor", "Check tickets before pour");
            // The contact search picks a person. The label then shows the name followed by the
            // company in brackets.
            Phone.Tap("Written By");
            Phone.Type("ContactSearchBar", "Sarah");
            Phone.Select("ContactListView", "Sarah Lee");
            Phone.Date("ClosureWrittenByDatePicker", new DateTime(2024, 5, 1));
            Phone.Tap("Approved By");
            Phone.Type("ContactSearchBar", "Raj");
            Phone.Select("ContactListView", "Raj Patel");
            Assert.Equal("Raj Patel (Bright Spark Electric)", Phone.Find<Label>("ClosureApprovedByLabel").Text);
            // Clear on the contact page resets the sign-off, so ClosureApprovedByID becomes 0 and
            // the name empty.
            Phone.Tap("Approved By");
            Phone.Tap("Clear");
            Assert.Equal("", Phone.Find<Label>("ClosureApprovedByLabel").Text ?? "");
            Phone.Tap("Save");
            Assert.Equal("Success: Your NCR has been saved.", AlertText);
            Phone.Answer("OK");

            var ncr = Db.Table<CDeficiency>().Single(d => d.DeficiencyID == 0);
            // The saved NCR keeps the disposition, the root cause flag and both texts, plus the
            // written-by ID 701, name and date.
            Assert.Equal((CDeficiency.eDeficiencyType.NCR, CDeficiency.eDisposition.REPAIR_WORK, true, "Wrong mix delivered", "Check tickets before pour"),
                (ncr.Type.Value, ncr.Disposition.Value, ncr.IsRootCauseAnalysisRequired, ncr.RootCauseAnalysis, ncr.CorrectivePreventativeAction));
            Assert.Equal((701, "Sarah Lee (Acme Drywall Ltd.)", new DateTime(2024, 5, 1), 0, ""),
                (ncr.ClosureWrittenByID, ncr.ClosureWrittenByName, ncr.ClosureWrittenByDate.Value, ncr.ClosureApprovedByID, ncr.ClosureApprovedByName));
            Phone.Select("DeficiencyListView", "Unsynchronized");
            // Reopened, only the first closure date is set. Switching the checkbox off hides the
            // analysis editor again.
            Assert.Equal(new DateTime?[] { new DateTime(2024, 5, 1), null, null, null }, Phone.Visible<DatePickerCtrl>().Select(d => d.Date));
            Phone.Toggle("RootCauseCheckBox");
            Assert.DoesNotContain(Phone.Visible<Editor>(), e => e.StyleId == "RootCauseAnalysisEditor");
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Photos_are_taken_picked_marked_up_previewed_and_removed()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            Phone.Select("DeficiencyListView", "Drywall damage");
            // The uploaded photo has no Remove button. That button's text is "Remove" followed by
            // an icon glyph.
            Assert.Single(Phone.Rows("ImagesListView")); // the uploaded one, no Remove button
            Assert.DoesNotContain("Remove \uF2ED", Phone.Screen());
            Phone.HandPhoto(NewPhoto("#40c040"));
            Phone.Tap("NewPhotoButton");
            Phone.HandPhoto(NewPhoto("#4040c0"));
            Phone.HandPhoto(NewPhoto("#c0c040"));
            Phone.Tap("PickPhotoFromLibraryButton");
            // One uploaded, one taken and two picked photos make 4 rows.
            Assert.Equal(4, Phone.Rows("ImagesListView").Count);

            // An uploaded photo opens in the preview at full size, at the same URL without the
            // _650 ending.
            Phone.Tap(At(@"row 0: \[(\d+)\] CachedImage"));
            var preview = Assert.IsType<PhotoPreviewPage>(Phone.TopPage);
            string image = (string)ServerGet("Punchlist/GetDeficiencyImages?DeficiencyGUID=deficiency-501")[0]["ImageGUID"];
            Assert.Equal(Settings.PUNCHLIST_PHOTO_URL + image + ".jpg", ((UriImageSource)Phone.Visible<FFImageLoading.Forms.CachedImage>().Single().Source).Uri.ToString());
            Phone.Tap("#1"); // a tap on the photo closes it

            // Tapping a photo taken on the phone opens the AnnotationPage instead. Drawing a line
            // and saving rewrites the image file, so its bytes change.
            var taken = (CDeficiencyImage)Phone.Rows("ImagesListView")[1].BindingContext;
            byte[] before = File.ReadAllBytes(taken.ImageAttachment.ImageFilePath);
            Phone.Tap(At(@"row 1: \[(\d+)\] CachedImage"));
            Assert.IsType<AnnotationPage>(Phone.TopPage);
            Phone.Draw("canvasView", new[] { new Point(5, 5), new Point(40, 30) });
            Phone.Tap("Save");
            Assert.IsType<DeficiencyEditPage>(Phone.TopPage);
            Assert.NotEqual(before, File.ReadAllBytes(taken.ImageAttachment.ImageFilePath));

            // The second number captured in row 2 is that photo's Remove button. No keeps all 4
            // rows, and Yes removes the photo.
            Phone.Tap(At(@"row 2: \[\d+\] CachedImage \| \[(\d+)\]"));
            Assert.Equal("Confirm: Are you sure you want to remove this photo? It will remain in your phone's photo library.", AlertText);
            Phone.Answer("No");
            Assert.Equal(4, Phone.Rows("ImagesListView").Count);
            Phone.Tap(At(@"row 2: \[\d+\] CachedImage \| \[(\d+)\]"));
            Phone.Answer("Yes");
            Assert.Equal(3, Phone.Rows("ImagesListView").Count);
            Phone.Tap("Save");
            Phone.Answer("OK");
            // The table holds the two remaining new photos, while the list still shows three rows
            // with the uploaded one.
            Assert.Equal(2, Db.Table<CDeficiencyImage>().Count());
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Save_and_new_delete_leaving_with_changes_and_resuming_unsaved_work()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            Phone.Tap("New Deficiency");
            Phone.Type("TitleEntry", "Loose handrail");
            Phone.Pick("Level", "Roof");
            // Save & New saves the record and opens a duplicate with the same fields, including
            // the Roof area.
            Phone.Tap("Save & New");
            Assert.StartsWith("Success: Your Deficiency has been saved and a duplicate has been created.", AlertText);
            Phone.Answer("OK");
            Assert.Equal("Loose handrail", Phone.Find<Entry>("TitleEntry").Text);
            Phone.Type("TitleEntry", "Loose handrail, stair 2");
            // Back with unsaved changes asks for confirmation, and No stays on the page.
            Phone.Back();
            Assert.StartsWith("Confirm: Are you sure you want to navigate away from this deficiency without saving your changes?", AlertText);
            Phone.Answer("No");
            Phone.Tap("Save");
            Phone.Answer("OK");
            // Both local records are stored, and each has its own Roof area item.
            Assert.Equal(new[] { "Loose handrail", "Loose handrail, stair 2" }, Db.Table<CDeficiency>().Where(d => d.DeficiencyID == 0).ToList().Select(d => d.Title).OrderBy(t => t));
            var ids = Db.Table<CDeficiency>().Where(d => d.DeficiencyID == 0).ToList().Select(d => d.SQLiteID).ToList();
            Assert.Equal(2, Db.Table<CAreaItem>().ToList().Count(i => ids.Contains(i.DeficiencyID) && i.DisplayName == "Roof"));

            Phone.Select("DeficiencyListView", "Loose handrail, stair 2");
            // Deleting a local-only record removes it from the table and the list straight away.
            Phone.Tap("Delete");
            Phone.Answer("Yes");
            Assert.Equal(new[] { "Loose handrail" }, Db.Table<CDeficiency>().Where(d => d.DeficiencyID == 0).ToList().Select(d => d.Title));
            Assert.DoesNotContain(Rows("DeficiencyListView"), r => r.EndsWith("stair 2"));

            Phone.Tap("New Deficiency");
            // Leaving a new record unchanged asks nothing and returns to the list.
            Phone.Back(); // no change: no question
            Assert.IsType<DeficiencyListPage>(Phone.TopPage);
            Phone.Select("DeficiencyListView", "Honeycombing");
            // A record already on the server cannot be deleted here.
            Assert.False(Phone.Find<Button>("DeleteButton").IsEnabled); // on the server already
            Phone.Type("CommentsEditor", "Patch by Friday");
            // Opening the cost code list with unsaved edits, then restarting, leaves them to be
            // recovered. On start the app offers to resume the edits or delete them.
            Phone.Tap("CostCodeLabel"); // the app is stopped while the user picks
            Restart();
            Assert.Equal("24-1001: We found unsaved data on a Deficiency you were working on, do you want to Resume or Delete the data?", AlertText);
            Phone.Answer("Resume");
            Assert.Equal("Patch by Friday", Phone.Find<Editor>("CommentsEditor").Text);
            // Sleep, then a kill, keeps the typed text for a second restart. Delete discards it,
            // and Settings no longer holds an unsaved record.
            Phone.Sleep(); // the home button: the page keeps what was typed; then the app is killed
            Restart();
            Phone.Answer("Delete");
            Assert.Null(Settings.GetUnsavedDeficiency());
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void An_area_item_is_added_from_the_edit_page()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            Phone.Tap("New Deficiency");
            // The pattern finds the number of the add button after "(Level)". It is kept so the
            // same button can be tapped again below.
            string plus = At(@"\(Level\)\s+\[(\d+)\]");
            Phone.Tap(plus);
            Assert.Equal("Level", Phone.Find<Label>("AreaNameLabel").Text);
            Phone.Type("AreaItemNameEntry", "Level 3");
            // Save & New stores the area item and clears the entry for another one. Back discards
            // "Not wanted".
            Phone.Tap("Save & New");
            Assert.Equal("", Phone.Find<Entry>("AreaItemNameEntry").Text);
            Phone.Type("AreaItemNameEntry", "Mezzanine");
            Phone.Tap("Save");
            Phone.Tap(plus);
            Phone.Type("AreaItemNameEntry", "Not wanted");
            Phone.Tap("Back");
            // New items are appended after the project's existing Level items.
            Assert.Equal(new[] { "Level 1", "Level 2", "Roof", "Level 3", "Mezzanine" }, Phone.Find<Picker>("Level").Items);
            Phone.Pick("Level", "Mezzanine");
            Phone.Tap("Save");
            Phone.Answer("OK");

            // New area items exist only locally, with AreaItemID 0 and DeficiencyID 0. Picking one
            // adds a copy that points at the record's SQLiteID.
            Assert.Equal(new[] { "Level 3", "Mezzanine" }, Db.Table<CAreaItem>().Where(i => i.AreaID == 111 && i.DeficiencyID == 0 && i.AreaItemID == 0).ToList().Select(i => i.DisplayName));
            int saved = Db.Table<CDeficiency>().Single(d => d.DeficiencyID == 0).SQLiteID;
            Assert.Equal("Mezzanine", Db.Table<CAreaItem>().Single(i => i.AreaID == 111 && i.DeficiencyID == saved).DisplayName);

            Phone.Back();
            // Sync uploads only the item the record uses. Mezzanine joins the server's Level area,
            // and record 004 refers to its new AreaItemID, while the unused Level 3 is not
            // uploaded.
            Phone.Tap("Synchronize (1)"); // the item picked goes with the record and joins the area
            Phone.Tap("Start Syncing");
            Phone.Answer("OK");
            var project = ServerGet("Punchlist/GetProject?Job=24-1001");
            Assert.Equal(new[] { "Level 1", "Level 2", "Roof", "Mezzanine" }, project["Areas"][0]["Items"].Select(i => (string)i["DisplayName"]));
            Assert.Equal(project["Areas"][0]["Items"][3]["AreaItemID"], project["Deficiencies"].Single(d => (int)d["DeficiencyNumber"] == 4)["Areas"].Single()["AreaItemID"]);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Synchronize_uploads_the_records_then_their_photos_and_keeps_them_while_it_fails()
        {
            SignInAndSync();
            Open("Punchlist", "24-1001");
            Phone.Tap("New Deficiency");
            Phone.Type("TitleEntry", "Scratched door");
            Phone.Pick("Room", "201 - Exam Room");
            Phone.HandPhoto(NewPhoto("#808080"));
            Phone.Tap("NewPhotoButton");
            Phone.Tap("Save");
            Phone.Answer("OK");
            Phone.Back();

            // With the server stopped, the sync fails and both the record and its photo stay on
            // the phone for the next attempt.
            Server.StopAsync().GetAwaiter().GetResult(); // the company's API is down
            Phone.Tap("Synchronize (1)");
            Phone.Tap("Start Syncing");
            Assert.Equal("Error: Your data failed to synchronize properly. See what went wrong below.", AlertText);
            Phone.Answer("OK");
            Assert.Single(Db.Table<CDeficiency>().Where(d => d.DeficiencyID == 0).ToList());
            Assert.Single(Db.Table<CDeficiencyImage>().ToList());
            // The server is restarted at the same ApiUrl with the default data. The using
            // declaration stops it when the test ends.
            using var server = ServerHost.Start(ApiUrl, ServerHost.DefaultDataFile); // and up again
            Phone.Tap("Start Syncing");
            Assert.Equal("Success: Your data has been successfully synchronized.", AlertText);
            Phone.Answer("OK");
            // After the upload the button shows no count, and the local record and image rows are
            // gone.
            Phone.Back();
            Assert.Equal("Punchlist", Phone.Find<Button>("PunchlistButton").Text);
            Assert.Empty(Db.Table<CDeficiency>().Where(d => d.DeficiencyID == 0).ToList());
            Assert.Empty(Db.Table<CDeficiencyImage>().ToList());
            // The server holds the record with its room area and one image, found by the record's
            // DeficiencyGUID.
            var uploaded = ServerGet("Punchlist/GetProject?Job=24-1001")["Deficiencies"].Single(d => (string)d["Title"] == "Scratched door");
            Assert.Equal("201 - Exam Room", (string)uploaded["Areas"].Single()["DisplayName"]);
            Assert.Single(ServerGet("Punchlist/GetDeficiencyImages?DeficiencyGUID=" + uploaded["DeficiencyGUID"]));

            // Reopening the list shows the record as the server returns it, now numbered 004.
            Open("Punchlist", "24-1001"); // the record comes back from the server, with its thumbnail
            Assert.StartsWith("004 | New |", Rows("DeficiencyListView").Single(r => r.EndsWith("Scratched door")));
            Assert.Empty(Phone.Crashes);
        }
    }
}
