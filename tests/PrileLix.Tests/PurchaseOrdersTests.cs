// Purchase orders and variable purchase order item receipts, used on the phone as a user does against the web API
// stand-in (helpers in MoneyTest, ContactsExpensesTests.cs).
using System.Linq;
using FFImageLoading.Forms;
using PrileLix.Device;
using PrileLix.Utility;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    /// <summary>
    /// Drives the app's purchase order and variable purchase order receipt pages through Phone
    /// taps, typing and picks, then checks both the screen and the server's records read back with
    /// ServerGet. Each test starts signed in with jobs loaded. A test that needs a particular job
    /// either picks it through the job list or sets it in Settings first. Sort choices, filters and
    /// the selected job stay in place across page visits within a test, so the assertions after
    /// each job change check which of them carry over. Every test ends by asserting that the phone
    /// recorded no crashes.
    /// </summary>
    public class PurchaseOrdersTests : MoneyTest
    {
        /// <summary>
        /// Runs before every test, so each one starts signed in with the jobs available; the last
        /// test undoes this by deleting the jobs from SQLite.
        /// </summary>
        public PurchaseOrdersTests()
        {
            SignIn();
            HaveJobs();
        }

        /// <summary>
        /// Splits each row's text on " | " and keeps one field. The default column 1 is where the
        /// PO or receipt number sits, so a receipt row "Fuel | 24-1001-046 | ..." gives
        /// "24-1001-046". Column 4 of a PO row is its description.
        /// </summary>
        System.Collections.Generic.List<string> Numbers(string list, int column = 1) => Rows(list).Select(r => r.Split(" | ")[column]).ToList();

        /// <summary>
        /// Taps the switch in the first row whose texts include the given text. First throws when
        /// no row matches, and Single throws unless that row holds exactly one Switch.
        /// </summary>
        void ToggleRow(string list, string text) => Phone.Tap(Inside(Phone.Rows(list).First(r => Phone.RowTexts(r).Contains(text))).OfType<Switch>().Single());

        [Fact]
        public void A_new_purchase_order_needs_a_job_a_vendor_and_a_number_then_saves_with_its_photo()
        {
            Phone.Tap("Purchase Orders");
            Assert.Equal(new[] { "24-1001-PO-002", "24-1002-PO-001", "24-1001-PO-001" }, Numbers("PurchaseOrdersListView")); // Show All, newest first
            Phone.Tap("New Purchase Order");
            // A new PO opens with no job chosen, so the job label shows its placeholder.
            Assert.Equal(("New PO", "--- Select ---"), (Phone.TopPage.Title, Phone.Find<Label>("JobSelectionLabel").Text));
            Phone.Type("VendorNameEntry", "Home Depot");
            // The save is refused because the job is still unset, even though a vendor has been
            // typed.
            Phone.Tap("Save");
            Assert.Equal("Error: You need both a job and a vendor to save a purchase order.", AlertText);
            Phone.Answer("OK");
            Phone.Tap("JobSelectionLabel");
            Phone.Select("JobsListView", "24-1002");
            // The letter l makes "3l0" fail number parsing, so this save is refused on the amount
            // once the job and vendor are both set.
            Phone.Type("EstimatedAmountEntry", "3l0");
            Phone.Tap("Save");
            Assert.Equal("Error: The entered amount is not a valid number.", AlertText);
            Phone.Answer("OK");
            Phone.Type("EstimatedAmountEntry", "310.75");
            Phone.Type("DescriptionEditor", "Fasteners");
            // HandPhoto queues the image that the next library pick returns; the pick then shows
            // it as the one cached image on the page.
            Phone.HandPhoto(NewPhoto("#ffa500", "receipt.jpg"));
            Phone.Tap("PickPhotoFromLibraryButton");
            Assert.Single(Phone.Visible<CachedImage>());
            Phone.Tap("Save");
            // The job already has 24-1002-PO-001, so the new commitment number takes the next
            // suffix, PO-002.
            Assert.EndsWith("Your commitment number is: \n\n24-1002-PO-002", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Assert.Equal(new[] { "24-1002-PO-002", "24-1002-PO-001" }, Numbers("PurchaseOrdersListView")); // the job saved is now the list's
            // The job of the saved PO also becomes the selected job kept in Settings.
            Assert.Equal("24-1002", Settings.GetSelectedJobNumber());
            // The server's copy carries every field typed on the page, with the amount parsed to
            // the decimal 310.75.
            var saved = ServerGet("PurchaseOrders/GetPurchaseOrders").Single(p => (string)p["CommitmentNumber"] == "24-1002-PO-002");
            Assert.Equal(("24-1002", "Home Depot", 310.75m, "Fasteners"), ((string)saved["Job"], (string)saved["VendorName"], (decimal)saved["TotalOriginal"], (string)saved["Description"]));
            // The blob named by ImageGUID is read back and its first byte checked, so the photo's
            // bytes, not only a reference to them, reached the server.
            Assert.Equal(0xFF, Blob((string)saved["ImageGUID"])[0]);

            // The new one is deleted from the list (the app knows only its number).
            Phone.LongPress("PurchaseOrdersListView", "24-1002-PO-002");
            // The long press opens an action sheet; Delete then asks for a Yes before anything is
            // removed.
            Phone.Answer("Delete");
            Phone.Answer("Yes");
            Assert.Equal(new[] { "24-1002-PO-001" }, Numbers("PurchaseOrdersListView"));
            // The deletion reaches the server, not only the list on the phone.
            Assert.DoesNotContain(ServerGet("PurchaseOrders/GetPurchaseOrders"), p => (string)p["CommitmentNumber"] == "24-1002-PO-002");
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void A_purchase_order_is_edited_with_its_amount_rule_previewed_and_deleted()
        {
            Phone.Tap("Purchase Orders");
            // Selecting a saved PO opens its edit page, titled with its commitment number and
            // filled from the record.
            Phone.Select("PurchaseOrdersListView", "24-1002-PO-001");
            Assert.Equal("Edit PO #24-1002-PO-001", Phone.TopPage.Title);
            Assert.Equal("Scissor lift, one week", Phone.Find<Editor>("DescriptionEditor").Text);
            Assert.Throws<PhoneException>(() => Phone.Type("EstimatedAmountEntry", "5")); // MobileAppCanEditAmount 0
            Phone.Tap("JobSelectionLabel"); // a saved PO keeps its job
            // Tapping the job label did not navigate away: the edit page is still on top.
            Assert.Equal("PurchaseOrderEditPage", Phone.TopPage.GetType().Name);
            Phone.Type("VendorNameEntry", "Northern Rentals Inc.");
            Phone.Tap("Save");
            // Only the vendor changed; saving an existing PO reports success instead of handing
            // out a new commitment number.
            Assert.Equal("Success: Your purchase order has been successfully saved!", AlertText);
            Phone.Answer("OK");
            Assert.Contains(Rows("PurchaseOrdersListView"), r => r.Contains("24-1002-PO-001 | Northern Rentals Inc. | 2024-04-12 | Scissor lift, one week"));
            var edited = ServerGet("PurchaseOrders/GetPurchaseOrders").Single(p => (string)p["CommitmentNumber"] == "24-1002-PO-001");
            // The server keeps the amount of 1200 that the page would not let the test change.
            Assert.Equal(("Northern Rentals Inc.", "Scissor lift, one week", 1200m), ((string)edited["VendorName"], (string)edited["Description"], (decimal)edited["TotalOriginal"]));

            Assert.Single(Rows("PurchaseOrdersListView")); // the list went to the job saved
            // The list now holds only the saved job's PO, so reaching the other job's PO means
            // picking that job through the job button.
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1001");
            Phone.Select("PurchaseOrdersListView", "24-1001-PO-001");
            // The saved PO's photo is its only visible thumbnail; tapping it opens the full
            // preview.
            Phone.Tap(Phone.Visible<CachedImage>().Single());
            // A photo loaded from a saved PO previews from a stream, while a newly picked photo
            // previews from a file path, as the receipt test shows.
            Assert.IsType<StreamImageSource>(Phone.Find<CachedImage>("ImagePreviewImage").Source);
            // Tapping the preview closes it, which brings the Delete button back within reach.
            Phone.Tap("ImagePreviewImage");
            Phone.Tap("Delete");
            // Answering No leaves all three POs on the server.
            Phone.Answer("No");
            Assert.Equal(3, ServerGet("PurchaseOrders/GetPurchaseOrders").Count());
            Phone.Tap("Delete");
            Phone.Answer("Yes");
            Assert.Equal("Success: Your purchase order has been successfully deleted.", AlertText);
            Phone.Answer("OK");
            // The deleted PO is gone from both the job's list and the server.
            Assert.DoesNotContain("24-1001-PO-001", Numbers("PurchaseOrdersListView"));
            Assert.DoesNotContain(ServerGet("PurchaseOrders/GetPurchaseOrders"), p => (string)p["CommitmentNumber"] == "24-1001-PO-001");
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Purchase_orders_are_searched_sorted_filtered_by_vendor_and_by_job()
        {
            Phone.Tap("Purchase Orders");
            Phone.Tap("SortIcon");
            // Filtering by company needs the vendors of one job, so while every job is shown the
            // page refuses with an alert.
            Phone.Tap("Filter By Company");
            Assert.Equal("Error: You must select a job from the list page before we can find a list of Companies", AlertText);
            Phone.Answer("OK");
            // Back leaves the sort page so that a job can be chosen.
            Phone.Tap("Back");
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1001");
            Assert.Equal(new[] { "24-1001-PO-002", "24-1001-PO-001" }, Numbers("PurchaseOrdersListView"));

            Phone.Tap("SortIcon");
            // Sorts by description, ascending; the assertion reads column 4 of each row, which is
            // the description.
            Phone.Pick("SortByPicker", "Description");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "Drywall screws and tape", "Wire and breakers" }, Numbers("PurchaseOrdersListView", 4));

            Phone.Tap("SortIcon");
            Phone.Tap("Filter By Company");
            // The company search ignores case: "bright" finds the single vendor whose name
            // contains it.
            Phone.Type("GenericSearchBar", "bright");
            Assert.Equal(new[] { "Bright Spark Electric" }, Rows("GenericListView"));
            Phone.Select("GenericListView", "Bright Spark Electric");
            // The chosen company fills the only visible entry on the sort page.
            Assert.Equal("Bright Spark Electric", Phone.Visible<Entry>().Single().Text);
            Phone.Tap("Apply");
            Assert.Equal(new[] { "24-1001-PO-002" }, Numbers("PurchaseOrdersListView"));
            // An applied filter turns the sort icon orange; with no filter it is dark grey, as
            // after the job change below.
            Assert.Equal(Color.Orange, Phone.Find<Label>("SortIcon").TextColor);
            // Search narrows the filtered list further: the PO matching "screws" belongs to the
            // other vendor, so nothing is left.
            Phone.Type("PurchaseOrderSearchBar", "screws");
            Assert.Empty(Rows("PurchaseOrdersListView"));
            // An empty search brings back the filtered list.
            Phone.Type("PurchaseOrderSearchBar", "");

            Phone.Tap("JobNumberNavButton"); // another job: the vendor filter goes
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal(new[] { "24-1002-PO-001" }, Numbers("PurchaseOrdersListView"));
            Assert.Equal(Color.DarkGray, Phone.Find<Label>("SortIcon").TextColor);
            // Search ignores case, so "SCISSOR" still finds the job's single PO.
            Phone.Type("PurchaseOrderSearchBar", "SCISSOR");
            Assert.Single(Rows("PurchaseOrdersListView"));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Variable_PO_receipts_of_a_job_in_their_four_layouts_searched_sorted_and_filtered()
        {
            // With no single job selected, the page finds no receipts and alerts.
            Phone.Tap("Variable POs");
            Assert.Equal("Error: The selected job doesn't have any variable purchase orders.", AlertText); // Show All
            Phone.Answer("OK");
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1001");
            // Rows come highest receipt number first. A row adds its ticket number and a mark when
            // it has a ticket, and adds its comments when it has any, which gives the four
            // layouts.
            Assert.Equal(new[]
            {
                "Equip Labour | 24-1001-048 | Acme Drywall Ltd. | 2024-04-14 | E-118 | \\uF302 | Crane idle 1 h", // comments and a ticket
                "Granular | 24-1001-047 | Bright Spark Electric | 2024-04-09",                                    // neither
                "Fuel | 24-1001-046 | Acme Drywall Ltd. | 2024-04-13 | Generator top-up",                         // comments
                "Concrete | 24-1001-045 | Solid Pour Concrete | 2024-04-11 | T-88231 | \\uF302",                   // a ticket
            }, Rows("VariableItemReceiptsListView"));
            // The search matches company names too, and keeps both of that company's receipts in
            // list order.
            Phone.Type("VariableItemReceiptSearchBar", "acme");
            Assert.Equal(new[] { "24-1001-048", "24-1001-046" }, Numbers("VariableItemReceiptsListView"));
            Phone.Type("VariableItemReceiptSearchBar", "");

            // A date sort and an item type filter are set on the same sort page before one Apply.
            Phone.Tap("SortIcon");
            Phone.Pick("SortByPicker", "Date");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Filter By Item Type");
            // Each toggled switch adds one item type; Save returns to the sort page with the count
            // shown in its last entry.
            ToggleRow("GenericListView", "Concrete");
            ToggleRow("GenericListView", "Fuel");
            Phone.Tap("Save");
            Assert.Equal("2 Items Selected", Phone.Visible<Entry>().Last().Text);
            Phone.Tap("Apply");
            // Only the two chosen types remain, ordered by date ascending: the concrete receipt is
            // dated before the fuel one.
            Assert.Equal(new[] { "24-1001-045", "24-1001-046" }, Numbers("VariableItemReceiptsListView"));
            Phone.Tap("SortIcon");
            // A company filter is added on top of the item types; of the two receipts, only the
            // fuel one is from that company.
            Phone.Tap("Filter By Company");
            Phone.Select("GenericListView", "Acme Drywall Ltd.");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "24-1001-046" }, Numbers("VariableItemReceiptsListView"));

            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1002"); // the company filter goes, the item types stay
            // The item types that stayed match nothing in the new job, so the list is empty.
            Assert.Empty(Rows("VariableItemReceiptsListView"));
            Phone.Tap("SortIcon");
            // The company entry is blank, with null counted as blank.
            Assert.Equal("", Phone.Visible<Entry>().First().Text ?? "");
            Phone.Tap("Filter By Item Type");
            // Clear All switches every item type off; saving and applying then leaves no filter,
            // so the job's one receipt shows.
            Phone.Tap("Clear All");
            Phone.Tap("Save");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "Rental | 24-1002-012 | Northern Rentals | 2024-04-12 | R-5521 | \\uF302" }, Rows("VariableItemReceiptsListView"));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Photos_are_added_to_a_variable_PO_receipt_removed_previewed_and_saved()
        {
            // Setting the job in Settings lets the page open straight on that job's receipts,
            // without the job list.
            Settings.SetSelectedJobNumber("24-1001");
            Phone.Tap("Variable POs");
            Phone.Select("VariableItemReceiptsListView", "24-1001-045");
            Assert.Equal("Edit VPO #24-1001-045", Phone.TopPage.Title);
            // The header labels show the receipt's number, ticket and company from its record.
            Assert.Equal(("24-1001-045", "T-88231", "Solid Pour Concrete"), (Phone.Find<Label>("PurchaseOrderNumberLabel").Text, Phone.Find<Label>("TicketNumberLabel").Text, Phone.Find<Label>("CompanyNameVendorLabel").Text));
            Assert.Throws<PhoneException>(() => Phone.Pick("ItemTypePicker", "Fuel")); // the receipt itself is read-only
            Assert.Single(Phone.Rows("VariableItemReceiptListView")); // the ticket photo already saved
            Phone.HandPhoto(NewPhoto("#ffa500", "camera.jpg"));
            // The camera button takes the first handed photo.
            Phone.Tap("NewPhotoButton");
            Phone.HandPhoto(NewPhoto("#ffa500", "one.jpg"));
            Phone.HandPhoto(NewPhoto("#ffa500", "two.jpg"));
            // Both handed photos come back from one library pick, so the list grows from one row
            // to four.
            Phone.Tap("PickPhotoFromLibraryButton");
            Assert.Equal(4, Phone.Rows("VariableItemReceiptListView").Count);
            Assert.Equal(3, Phone.Visible<Button>().Count(b => b.Text.StartsWith("Remove"))); // only the new ones
            // Removing one new photo leaves three rows, and after it the first row holds one.jpg.
            Phone.Tap("Remove");
            Assert.Equal(3, Phone.Rows("VariableItemReceiptListView").Count);
            Phone.Tap(Inside(Phone.Rows("VariableItemReceiptListView")[0]).OfType<CachedImage>().Single());
            // A new photo previews from its file path, here the path of the handed one.jpg.
            Assert.EndsWith("one.jpg", ((FileImageSource)Phone.Find<CachedImage>("ImagePreviewImage").Source).File);
            Phone.Tap("ImagePreviewImage");
            Phone.Tap("Save");
            Assert.Equal("Success: Your Variable Item Receipt(s) have been successfully saved!", AlertText);
            Phone.Answer("OK");
            // After the save, the app returns to the receipt list.
            Assert.Equal("VariableItemReceiptListPage", Phone.TopPage.GetType().Name);
            var receipt = ServerGet("VariablePurchaseOrders/GetVariableItemReceipts?Job=24-1001").Single(v => (int)v["ReceiptID"] == 2401);
            // The server lists three attachments: the ticket photo it already had plus the two new
            // photos that were kept, 1 + 3 - 1.
            Assert.Equal(3, receipt["FileAttachments"].Count());
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Purchase_order_and_receipt_pages_need_jobs_on_the_phone()
        {
            // Removes every job from the phone's SQLite store, undoing the setup done in the
            // constructor.
            CSQLite.GetSQLiteConnectionObject().DeleteAll<Model.CJob>();
            Phone.Tap("Purchase Orders");
            Phone.Tap("New Purchase Order");
            // The new PO page checks for synchronized jobs before it opens.
            Assert.Equal("Error: You don't have any jobs synchronized to your device. Please synchronize at the synchronize page prior to using purchase orders.", AlertText);
            Phone.Answer("OK");
            // After the alert, the app stays on the PO list page.
            Assert.Equal("PurchaseOrderListPage", Phone.TopPage.GetType().Name);
            Assert.Empty(Phone.Crashes);
        }
    }
}
