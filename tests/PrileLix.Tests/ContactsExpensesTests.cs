// Contacts, contact picking, CLAC agreements and expenses, used on the phone as a user does against the web API
// stand-in; MoneyTest holds what these tests and PurchaseOrdersTests share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using FFImageLoading.Forms;
using PrileLix.Documents;
using PrileLix.Model;
using PrileLix.Utility;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    public abstract class MoneyTest : PhoneTest
    {
        // The job list a synchronization leaves on the phone (of the user signed in: each has a database).
        protected static void HaveJobs()
        {
            var db = CSQLite.GetSQLiteConnectionObject();
            // The table is created before the inserts so they also work on a fresh database;
            // 24-1001 is the job the tests later select in JobsListView.
            db.CreateTable<CJob>();
            db.Insert(new CJob { JobNumber = "24-1001", JobName = "Riverside Medical Centre" });
            db.Insert(new CJob { JobNumber = "24-1002", JobName = "Northgate Public Library" });
        }

        /// <summary>
        /// Depth-first walk of the logical tree: Prepend puts each child ahead of its own
        /// descendants, and the starting element itself is left out, so a row holding a Grid with a
        /// CachedImage yields the Grid, then the CachedImage.
        /// </summary>
        protected static IEnumerable<Element> Inside(Element e) => e.LogicalChildren.SelectMany(c => Inside(c).Prepend(c));

        /// <summary>
        /// Reads the stored bytes through the server's blobs route, which needs no token; without a
        /// "_width" suffix the photo comes back unresized, and the call blocks until the download
        /// ends.
        /// </summary>
        protected static byte[] Blob(string guid) => new HttpClient().GetByteArrayAsync(ApiUrl + "blobs/" + guid + ".jpg").GetAwaiter().GetResult();
    }

    public class ContactsExpensesTests : MoneyTest
    {
        [Fact]
        public void Job_contacts_search_as_you_type_dial_mail_change_job_and_offline()
        {
            SignIn();
            HaveJobs();
            Phone.Tap("Job Contacts");
            Assert.Empty(Rows("ContactListView")); // Show All and no search yet
            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "24-1001");
            Assert.Equal("24-1001", Settings.GetSelectedJobNumber());
            // Rows carry the contact name before the first comma, so Split(',')[0] compares names
            // only, in the order the list shows them.
            Assert.Equal(new[] { "Sarah Lee", "Raj Patel", "Olivia Grant", "Mark Chen" }, Rows("ContactListView").Select(r => r.Split(',')[0]));

            Phone.Type("ContactSearchBar", "mark");
            Assert.Equal(new[] { "Mark Chen" }, Rows("ContactListView").Select(r => r.Split(',')[0]));
            // Tapping the phone number reports the dialer with 555-0102 alone: the extension after
            // it is not part of what is dialed.
            Phone.Tap("555-0102 ext 7");
            Assert.Contains("Dialer opened with 555-0102", Phone.Reports);
            // Tapping this glyph must produce a mail report addressed to the contact found by the
            // search.
            Phone.Tap("\uf0e0");
            Assert.Contains(Phone.Reports, r => r.Contains("To: mark.chen@corp.example"));

            Phone.Tap("JobNumberNavButton");
            Phone.Select("JobsListView", "Show All");
            Phone.Type("ContactSearchBar", "h"); // without a job, two letters search every contact
            Assert.Empty(Rows("ContactListView"));
            Phone.Type("ContactSearchBar", "he");
            // The expected rows include a name without "he" in it, so the search matches more than
            // the shown name.
            Assert.Equal(new[] { "Ben Ortiz", "Helen Wu", "Mark Chen" }, Rows("ContactListView").Select(r => r.Split(',')[0]));

            // With the network off, a three-letter search still reaches for the server and must
            // end in the no-internet alert, not in a crash.
            Phone.Network(false);
            Phone.Type("ContactSearchBar", "hel");
            Assert.Equal("Error: " + CPopup.NoInternetMessage, AlertText);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void A_form_field_picks_a_contact_an_external_name_or_nothing()
        {
            SignIn();
            // Form templates reach the phone by a synchronization, so the test syncs, dismisses
            // its alert with OK and goes back before opening Forms.
            Phone.Tap("Synchronize");
            Phone.Tap("SyncButton");
            Phone.Answer("OK");
            Phone.Back();
            Phone.Tap("Forms");
            Phone.Select("FormTemplateListView", "Concrete Pour Checklist");
            // A local function rather than a variable: it finds the entry again after every
            // navigation, so it always reads the entry on the page now shown.
            Entry Supplier() => Phone.Visible<Entry>().Where(e => e.IsReadOnly).ElementAt(1); // after the job's

            Phone.Tap(Supplier());
            Assert.Equal("Supplier contact", Phone.TopPage.Title);
            Phone.Type("ContactSearchBar", "s"); // one letter: only the external option
            Assert.Equal(new[] { "## External Option ## - s" }, Rows("ContactListView"));
            Phone.Type("ContactSearchBar", "sarah");
            // External-option rows are kept whole, and contact rows are cut at " | " and trimmed,
            // leaving "Sarah Lee,"; the external option for the typed text comes first.
            Assert.Equal(new[] { "## External Option ## - sarah", "Sarah Lee," }, Rows("ContactListView").Select(r => r.Split(' ')[0] == "##" ? r : r.Split(" | ")[0].TrimEnd()));
            Phone.Select("ContactListView", "Sarah Lee");
            Assert.Equal("Concrete Pour Checklist", Phone.TopPage.Title); // the page closed itself
            // Choosing a contact fills the field as name plus company in brackets.
            Assert.Equal("Sarah Lee (Acme Drywall Ltd.)", Supplier().Text);

            Phone.Tap(Supplier());
            Phone.Type("ContactSearchBar", "Joe Supplier");
            Phone.Select("ContactListView", "## External Option ## - Joe Supplier");
            // The external option puts the typed text into the field unchanged.
            Assert.Equal("Joe Supplier", Supplier().Text);
            Phone.Tap(Supplier());
            // Clear closes the picker as well and leaves the field empty.
            Phone.Tap("Clear");
            Assert.Equal("Concrete Pour Checklist", Phone.TopPage.Title);
            Assert.True(string.IsNullOrEmpty(Supplier().Text));

            // An employee field keeps the job's contacts that are employees; offline, the search says so.
            Phone.Back();
            // Yes answers the question that leaving the filled form raises; without it the form
            // would stay on top.
            Phone.Answer("Yes");
            Phone.Select("FormTemplateListView", "Daily Site Safety Inspection");
            // The first read-only entry is the job field; choosing 24-1001 there scopes the
            // employee search that follows to that job's contacts.
            Phone.Tap(Phone.Visible<Entry>().First(e => e.IsReadOnly));
            Phone.Select("ListView", "24-1001");
            Phone.Tap(Phone.Visible<Entry>().Where(e => e.IsReadOnly).ElementAt(1));
            Assert.Equal("Inspector", Phone.TopPage.Title);
            Phone.Type("ContactSearchBar", "ar"); // Sarah Lee, Olivia Grant and Mark Chen; only Mark is an employee
            Assert.Equal(new[] { "Mark Chen," }, Rows("ContactListView").Select(r => r.Split(" | ")[0].TrimEnd()));
            Phone.Network(false);
            Phone.Type("ContactSearchBar", "mar");
            Assert.Equal("Error: " + CPopup.NoInternetMessage, AlertText);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void CLAC_agreements_download_once_then_open_the_stored_copy()
        {
            SignIn();
            Phone.Tap("CLAC Agreements");
            Assert.Equal(new[] { "Alberta", "British Columbia", "Ontario" }, Phone.Visible<Button>().Select(b => b.Text));
            Phone.Tap("Alberta");
            // The opened file is reported as "  file: " followed by its path, which ends in
            // /Documents/979.pdf for Alberta.
            Assert.Contains(Phone.Reports, r => r.EndsWith("/Documents/979.pdf") && r.StartsWith("  file: "));
            // The prefix "  file: " is two spaces, "file:" and a space, eight characters in all,
            // so Substring(8) leaves the bare path.
            string pdf = Phone.Reports.First(r => r.StartsWith("  file: ")).Substring(8);
            // "%PDF" is the header every PDF file starts with, so the file holds the server's
            // rendered policy.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Assert.True(Settings.SynchronizeOnSchedule()); // put back after the PDF opened
            // The document metadata under id 979 keeps the download URL, which points at the
            // server's policies route.
            Assert.StartsWith(ApiUrl + "policies/979.pdf", CDocument.GetMetadata(979).DocumentUri);

            // The local copy is overwritten with a marker text, so a second download would be
            // detected: the marker would be gone.
            File.WriteAllText(pdf, "%PDF stored copy");
            Phone.Tap("Alberta");
            Assert.Contains("  file: " + pdf, Phone.Reports);
            Assert.Equal("%PDF stored copy", File.ReadAllText(pdf)); // not downloaded again

            Phone.Network(false);
            // British Columbia was never downloaded, so offline it cannot be opened: an alert is
            // shown and no file for it is reported.
            Phone.Tap("British Columbia");
            Assert.Equal("Error: " + CPopup.NoPDFNoNetworkConnectionMessage, AlertText);
            Assert.DoesNotContain(Phone.Reports, r => r.Contains("2841.pdf"));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void A_JV_login_sees_that_CLAC_agreements_are_not_available()
        {
            SignIn("jane.doe@jv.corp.example", jv: true);
            Phone.Tap("CLAC Agreements");
            Assert.Contains(Phone.Texts(), t => t.Contains("not yet available in JV Policies"));
            // A JV login gets the notice instead of any province buttons.
            Assert.Empty(Phone.Visible<Button>());
        }

        [Fact]
        public void A_new_expense_checks_its_amount_and_saves_with_its_photo()
        {
            SignIn();
            Phone.Tap("Expenses");
            // Rows without "km" lose their last " | " field, so only vendor, type and date are
            // compared for them; the mileage row is compared whole.
            Assert.Equal(new[] { "Corner Bistro | Meals/Entertainment | 2024-04-10", "Mileage | Mileage | 2024-04-11 | 64.8 km" },
                Rows("ExpensesListView").Select(r => r.Contains("km") ? r : r.Substring(0, r.LastIndexOf(" | "))));
            var thumbnail = (UriImageSource)Inside(Phone.Rows("ExpensesListView")[0]).OfType<CachedImage>().Single().Source;
            // The thumbnail asks for "_100.jpg": the server's photo route reads the digits after
            // the underscore as a width and resizes the stored photo to 100.
            Assert.EndsWith("_100.jpg", thumbnail.Uri.ToString());
            Phone.Type("ExpensesSearchBar", "bistro");
            Assert.Single(Rows("ExpensesListView"));

            Phone.Tap("New Expense");
            Phone.Pick("ExpenseTypePicker", "Gas/Fuel"); // the first type in the list
            Phone.Date("ExpenseDatePicker", new DateTime(2024, 5, 1));
            Phone.Type("VendorNameEntry", "Shell Station");
            // "55,2x" is not a number, so Save is refused with an alert; OK dismisses it before
            // the amount is typed again.
            Phone.Type("AmountEntry", "55,2x");
            Phone.Tap("Save");
            Assert.Equal("Error: The entered amount is not a valid number.", AlertText);
            Phone.Answer("OK");
            Phone.Type("AmountEntry", "55.20");
            Phone.Type("DescriptionEditor", "Generator fuel");
            // The photo is handed to the phone before the button that takes a photo is tapped; one
            // CachedImage then shows it.
            Phone.HandPhoto(NewPhoto("#ffa500", "fuel.jpg"));
            Phone.Tap("NewPhotoButton");
            Assert.Single(Phone.Visible<CachedImage>());
            Phone.Tap("Save");
            Assert.Equal("Success: Your expense has been successfully saved!", AlertText);
            Phone.Answer("OK");
            Assert.Contains(Rows("ExpensesListView"), r => r.StartsWith("Shell Station | Gas/Fuel | 2024-05-01"));

            var saved = ServerGet("Expenses/GetExpenses").Single(e => (string)e["Vendor"] == "Shell Station");
            // The server stores the type as the number 6 for Gas/Fuel, and the amount typed as
            // text comes back as 55.2.
            Assert.Equal((6, 55.2, new DateTime(2024, 5, 1), "Generator fuel"), ((int)saved["Type"], (double)saved["Amount"], (DateTime)saved["Date"], (string)saved["Description"]));
            // JPEG data begins with the byte 0xFF, so the blob saved for the expense is the photo
            // in JPEG form.
            Assert.Equal(0xFF, Blob((string)saved["ImageGUID"])[0]);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Expenses_are_edited_previewed_refreshed_and_deleted()
        {
            SignIn();
            Phone.Tap("Expenses");
            Phone.Select("ExpensesListView", "Corner Bistro");
            var type = Phone.Find<Picker>("ExpenseTypePicker");
            // A non-mileage type labels the value "Amount"; after the switch to Mileage the same
            // label reads "Distance (km)".
            Assert.Equal(("Meals/Entertainment", "42.5", "Amount"), (type.Items[type.SelectedIndex], Phone.Find<Entry>("AmountEntry").Text, Phone.Find<Label>("DistanceAmountLabel").Text));
            Phone.Tap(Phone.Visible<CachedImage>().Single());
            Assert.Equal("PhotoPreviewPage", Phone.TopPage.GetType().Name);
            Assert.IsType<StreamImageSource>(Phone.Find<CachedImage>("ImagePreviewImage").Source); // downloaded
            // Tapping the preview image returns to the expense page, where the type picker is used
            // next.
            Phone.Tap("ImagePreviewImage");
            Phone.Pick("ExpenseTypePicker", "Mileage");
            Assert.Equal("Distance (km)", Phone.Find<Label>("DistanceAmountLabel").Text);
            Phone.Tap("Remove");
            Assert.Empty(Phone.Visible<CachedImage>());
            Phone.Tap("Save");
            Phone.Answer("OK");
            Assert.Contains("Corner Bistro | Mileage | 2024-04-10 | 42.5 km", Rows("ExpensesListView"));
            var bistro = ServerGet("Expenses/GetExpenses").Single(e => (string)e["Vendor"] == "Corner Bistro");
            // After Remove the server keeps an empty ImageGUID, and type 3 is Mileage; the list
            // shows 42.5 as kilometres.
            Assert.Equal((3, ""), ((int)bistro["Type"], (string)bistro["ImageGUID"]));

            // The row is selected by its position: FindIndex gives the index of the row starting
            // with "Mileage |", passed as text.
            Phone.Select("ExpensesListView", Rows("ExpensesListView").FindIndex(r => r.StartsWith("Mileage |")).ToString());
            Phone.Tap("Delete");
            Phone.Answer("Yes");
            Assert.Equal("Success: Your expense has been successfully deleted!", AlertText);
            Phone.Answer("OK");
            Assert.Equal(new[] { "Corner Bistro" }, ServerGet("Expenses/GetExpenses").Select(e => (string)e["Vendor"]));

            // Added elsewhere: a pull brings it in; deleted from the list after a confirmation.
            using (var http = ServerClient())
                Assert.True(http.PostAsync(ApiUrl + "Expenses/SaveExpense", new StringContent("{\"Vendor\":\"Parkade\",\"Type\":\"5\",\"Amount\":9,\"PictureURL\":\"img/\"}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult().IsSuccessStatusCode);
            // An expense added on the server does not appear by itself: the list still has one row
            // until it is pulled.
            Assert.Single(Rows("ExpensesListView"));
            Phone.Pull("ExpensesListView");
            Assert.Contains(Rows("ExpensesListView"), r => r.StartsWith("Parkade | Parking/Transit Passes"));
            Phone.LongPress("ExpensesListView", "Parkade");
            Phone.Answer("Delete");
            // Answering No keeps the expense, so the server still holds both.
            Phone.Answer("No");
            Assert.Equal(2, ServerGet("Expenses/GetExpenses").Count());
            Phone.LongPress("ExpensesListView", "Parkade");
            Phone.Answer("Delete");
            Phone.Answer("Yes");
            Assert.Equal(new[] { "Corner Bistro" }, Rows("ExpensesListView").Select(r => r.Split(" | ")[0]));
            Assert.Single(ServerGet("Expenses/GetExpenses"));

            // A new expense deleted before it was ever saved just closes.
            Phone.Tap("New Expense");
            // Deleting an expense that was never saved only closes the page after the
            // confirmation; the server list is unchanged.
            Phone.Tap("Delete");
            Phone.Answer("Yes");
            Assert.Equal("ExpensesListPage", Phone.TopPage.GetType().Name);
            Assert.Single(ServerGet("Expenses/GetExpenses"));
            Assert.Empty(Phone.Crashes);
        }
    }
}
