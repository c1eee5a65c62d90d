// Submittals, site instructions, specifications and drawings on the phone against the server stand-in: lists,
// search, sort and filter, details and the documents they open.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using FFImageLoading.Forms;
using PrileLix.Device;
using PrileLix.Utility;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    /// <summary>
    /// Each test starts with SignInAndSync and then drives the app only through Phone, so the test
    /// methods share no state with each other. Most tests work on job 24-1001; the site instruction
    /// test also switches to job 24-1002 and back.
    /// </summary>
    public class DocumentTests : PhoneTest
    {
        /// <summary>
        /// This is the dialog title expected whenever a document cannot be opened. The tests reach
        /// it by going offline before a file has been opened, or by picking a row that has no file.
        /// </summary>
        const string NoFile = "No File Found";

        [Fact]
        public void Submittals_are_listed_searched_sorted_filtered_and_show_their_details_and_PDF()
        {
            SignInAndSync();
            Phone.OpenList("Submittals", "24-1001");
            // The default sort is Doc Number, Descending, as the pickers confirm below. Compared
            // as strings, "09 21 16-002-00" ranks above both 03 30 00 revisions, and revision 01
            // ranks above revision 00.
            Assert.Equal(new[] { "09 21 16-002-00", "03 30 00-001-01", "03 30 00-001-00" }, FirstTexts("SubmittalListView"));
            // The expected value is a verbatim string, so it is the six literal characters of the
            // escape, not one Unicode character.
            Assert.EndsWith(@"\uF0C2", Rows("SubmittalListView")[1]); // only revision 01 has its PDF
            Phone.Type("SubmittalSearchBar", "rar");
            Assert.Equal(new[] { "03 30 00-001-00" }, FirstTexts("SubmittalListView"));
            // Clearing the search restores all three rows, so the sort and filter checks that
            // follow do not depend on the search.
            Phone.Type("SubmittalSearchBar", "");

            Phone.Tap("SortIcon");
            // Phone.Picked is passed as a method group, giving the current pick of each picker in
            // the order the names are listed.
            Assert.Equal(new[] { "Doc Number", "Descending" }, new[] { "SortByPicker", "SortOrderPicker" }.Select(Phone.Picked));
            Phone.Pick("SortByPicker", "Description");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Filter By Company");
            // The company list begins with the clear entry, followed by the companies in
            // alphabetical order.
            Assert.Equal(new[] { "-- Clear Selection --", "Acme Drywall Ltd.", "Bright Spark Electric", "Studio North Architects", "Velromex Construction Ltd." }, FirstTexts("GenericListView"));
            Phone.Select("GenericListView", "Acme Drywall Ltd.");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "09 21 16-002-00" }, FirstTexts("SubmittalListView"));
            // The sort icon's text turning orange is the visible sign that a filter is in force.
            Assert.Equal(Color.Orange, Phone.Find<Label>("SortIcon").TextColor);
            Phone.Tap("SortIcon");
            Phone.Tap("Filter By Company");
            // The result checked below holds 03 30 00 rows that the Acme filter excluded, so this
            // selection must remove the company filter.
            Phone.Select("GenericListView", "0");
            Phone.Tap("Filter By Consultant Status");
            Phone.PickItems("Reviewed As Submitted", "Revise And Resubmit");
            Phone.Tap("Filter By Submittal Type");
            Phone.PickItems("Product Data");
            Phone.Tap("Apply");
            // The 09 21 16 row fails the status or type filter. The two remaining rows tie on
            // description, so their order comes from the tie-break.
            Assert.Equal(new[] { "03 30 00-001-00", "03 30 00-001-01" }, FirstTexts("SubmittalListView")); // by description, then as stored

            Phone.Select("SubmittalListView", "03 30 00-001-01");
            Assert.Equal("Submittal 03 30 00-001-01", Phone.TopPage.Title);
            // Assert.Subset passes when every listed value is among the page's texts. The page may
            // show other texts as well.
            Assert.Subset(Phone.Texts().ToHashSet(), new[] { "Concrete mix designs", "RAS", "Product Data", "Reviewed As Submitted", "Solid Pour Concrete", "2024-02-28" }.ToHashSet());
            Phone.Tap("Download");
            // A download is checked only through the report it leaves, matched on the end of the
            // file path.
            Assert.Contains(Phone.Reports, r => r.EndsWith("/Submittal 001 rev 1.pdf"));
            Phone.Back();

            Phone.Tap("SortIcon");
            Phone.Tap("Filter By Consultant Status");
            // Clearing the consultant status filter lets the 09 21 16 row back into the list so
            // that its download can be tried.
            Phone.Tap("Clear All");
            Phone.Tap("Save");
            Phone.Tap("Apply");
            Phone.Select("SubmittalListView", "09 21 16");
            Phone.Tap("Download");
            // This is the row without a PDF, so Download shows the no-file dialog rather than a
            // report.
            Assert.Equal(NoFile, Phone.OpenDialog.Title);
            Phone.Answer("OK");

            // Back later without network: the list and its PDF icons come from what the phone cached.
            Phone.Back();
            // The two Backs leave the details page and the list before the network is cut, so the
            // list is reopened offline.
            Phone.Back();
            Phone.Network(false);
            Phone.Tap("Submittals");
            // Opening the list offline must not raise any dialog.
            Assert.Null(Phone.OpenDialog);
            Assert.Equal(3, Rows("SubmittalListView").Count);
            // Revision 01's attachment icon must still be set when the list is built offline.
            Assert.NotEqual("", ((PrileLix.Submittals.CSubmittalRevision)Phone.Rows("SubmittalListView")[1].BindingContext).DocumentAttachment.AttachmentIcon);
        }

        [Fact]
        public void Site_instructions_are_listed_searched_sorted_filtered_and_open_their_attachment()
        {
            SignInAndSync();
            Phone.OpenList("Site Instructions", "24-1001");
            Assert.Equal(new[] { "SI-002 Structural", "SI-001 Architectural" }, FirstTexts("SiteInstructionListView"));
            Phone.Type("SiteInstructionSearchBar", "lobby door");
            Assert.Equal(new[] { "SI-001 Architectural" }, FirstTexts("SiteInstructionListView"));
            Phone.Type("SiteInstructionSearchBar", "");

            Phone.Select("SiteInstructionListView", "SI-002");
            Assert.Contains(Phone.Reports, r => r.EndsWith("/SI-002.pdf"));
            // Only the row opened last is orange; every other row is white.
            Assert.Equal(new[] { Color.Orange, Color.White }, Phone.Rows("SiteInstructionListView").Select(r => ((Grid)r).BackgroundColor)); // the row opened last
            Phone.Network(false);
            Phone.Select("SiteInstructionListView", "SI-001");
            Assert.Equal(NoFile, Phone.OpenDialog.Title);
            Phone.Answer("OK");
            Phone.Network(true);
            // The highlight moves to SI-001 even though opening it failed.
            Assert.Equal(new[] { Color.White, Color.Orange }, Phone.Rows("SiteInstructionListView").Select(r => ((Grid)r).BackgroundColor));

            // A stored photo's link that expired an hour ago is fetched again, on a phone west of UTC too, and opens.
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1002");
            var photo = CSQLite.GetSQLiteConnectionObject().Table<CFileAttachment>().Single(f => f.FileID == 2516);
            // The Expires value in the link becomes the Unix time one hour ago, for example
            // Expires=1700000000 when the time now is 1700003600. Both URL fields get the same
            // string.
            photo.PreSignedURL = photo.ImageURL = Regex.Replace(photo.PreSignedURL, @"Expires=\d+", "Expires=" + DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds());
            CSQLite.GetSQLiteConnectionObject().Update(photo);
            string zone = Environment.GetEnvironmentVariable("TZ");
            // On .NET under Unix, TZ sets the local zone, and ClearCachedData makes
            // TimeZoneInfo.Local read it again.
            Environment.SetEnvironmentVariable("TZ", "America/Toronto");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Phone.Back();
                Phone.Tap("Site Instructions");
                Phone.Select("SiteInstructionListView", "SI-001");
                Assert.Contains(Phone.Reports, r => r.EndsWith("/SI-001.jpg"));
            }
            finally
            {
                // The finally block restores the zone even when the assertion fails. If TZ was
                // unset, passing null removes the variable again.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
            Phone.Tap("JobNumberNavButton");
            // The sort and filter checks below expect job 24-1001's instructions.
            Phone.Select("JobsListView", "24-1001");

            Phone.Tap("SortIcon");
            Phone.Pick("SortByPicker", "Date");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Apply");
            // Date ascending reverses the default order for these two instructions.
            Assert.Equal(new[] { "SI-001 Architectural", "SI-002 Structural" }, FirstTexts("SiteInstructionListView"));
            Phone.Tap("SortIcon");
            Phone.Tap("Filter By Status");
            Phone.PickItems("Complete");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "SI-002 Structural" }, FirstTexts("SiteInstructionListView"));
        }

        [Fact]
        public void Specification_sections_are_listed_searched_and_open_their_file()
        {
            SignInAndSync();
            Phone.OpenList("Specifications", "24-1001");
            // Specification sections are listed by section number, lowest first.
            Assert.Equal(new[] { "03 30 00", "09 21 16" }, FirstTexts("SpecificationListView"));
            Phone.Type("SpecificationSearchBar", "gypsum");
            Assert.Equal(new[] { "09 21 16" }, FirstTexts("SpecificationListView"));
            Phone.Select("SpecificationListView", "09 21 16");
            Assert.Contains(Phone.Reports, r => r.EndsWith("/092116 Gypsum Board Assemblies.pdf"));

            Phone.Type("SpecificationSearchBar", "");
            Phone.Network(false);
            Phone.Select("SpecificationListView", "03 30 00");
            // 03 30 00 was never opened while online, so offline it cannot be shown.
            Assert.Equal(NoFile, Phone.OpenDialog.Title);
        }

        [Fact]
        public void Drawings_list_current_published_revisions_search_sort_filter_by_set_and_open()
        {
            SignInAndSync();
            Phone.OpenList("Drawings", "24-1001");
            // Each row's first text joins the number, revision and title with hyphens. Only two
            // drawings show by default.
            Assert.Equal(new[] { "S-201-0-Foundation Plan", "A-101-1-Ground Floor Plan" }, FirstTexts("DrawingsListView"));
            Phone.Type("DrawingsSearchBar", "ground");
            Assert.Equal(new[] { "A-101-1-Ground Floor Plan" }, FirstTexts("DrawingsListView"));
            Phone.Select("DrawingsListView", "A-101");
            Assert.Contains(Phone.Reports, r => r.EndsWith("/A-101 rev 1.pdf"));
            Phone.Type("DrawingsSearchBar", "");

            Phone.Tap("SortIcon");
            Phone.Toggle("ShowInactiveDrawings");
            Phone.Pick("SortByPicker", "Drawing Date");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Apply");
            Assert.Equal("A-001-0-Tender Cover Sheet", FirstTexts("DrawingsListView")[0]);
            // Showing inactive drawings adds A-001, which has the earliest drawing date, making
            // three rows.
            Assert.Equal(3, FirstTexts("DrawingsListView").Length);
            Phone.Tap("SortIcon");
            Phone.Tap("Filter By Drawing Set");
            Phone.PickItems("Issued for Tender");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "A-001-0-Tender Cover Sheet" }, FirstTexts("DrawingsListView"));
            // Single also asserts that exactly one image is visible, the thumbnail of the one row
            // left.
            var thumbnail = Phone.Visible<CachedImage>().Single().Source;
            Assert.Contains("No_Image_Available", thumbnail.ToString()); // a drawing without a file shows the placeholder

            Phone.Select("DrawingsListView", "A-001");
            Assert.Equal(NoFile, Phone.OpenDialog.Title);
        }

        /// <summary>
        /// This takes the first text of each row, in display order, as an array so that
        /// Assert.Equal compares whole sequences.
        /// </summary>
        string[] FirstTexts(string list) => Phone.Rows(list).Select(r => Phone.RowTexts(r)[0]).ToArray();
    }
}
