// The app starts from its Android head on the phone stand-in and shows the menu; each menu button opens its page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using PrileLix.Droid;
using PrileLix.Forms;
using PrileLix.Model;
using PrileLix.ProjectPhotos;
using PrileLix.Punchlist;
using PrileLix.Utility;
using PrileLix.View;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void The_menu_counts_the_uploads_pending_in_SQLite()
        {
            // Seeds one unsynchronized submitted form, two photos marked for sync and two
            // deficiencies marked for sync, so the expected menu totals can be traced row by row.
            var db = CSQLite.GetSQLiteConnectionObject();
            db.CreateTable<CForm>();
            db.Insert(new CForm { Job = "24-1001", TemplateID = 1, Status = CForm.eStatus.SUBMITTED, IsSynchronized = false });
            // A synchronized form is excluded, so the Forms button shows 1 rather than 2.
            db.Insert(new CForm { Job = "24-1001", TemplateID = 1, IsSynchronized = true });
            db.CreateTable<CProjectPhoto>();
            db.Insert(new CProjectPhoto { ProjectNumber = "24-1001", IsMarkedForSynchronization = true });
            db.Insert(new CProjectPhoto { ProjectNumber = "24-1001", IsMarkedForSynchronization = true });
            // This photo is not marked for synchronization, so Project Photos shows 2 and not 3.
            db.Insert(new CProjectPhoto { ProjectNumber = "24-1002", IsMarkedForSynchronization = false });
            db.CreateTable<CDeficiency>();
            // This DEFICIENCY row is what the test expects Punchlist (1) to count, while the NCR
            // rows feed NCRs.
            db.Insert(new CDeficiency { ProjectNumber = "24-1001", Type = CDeficiency.eDeficiencyType.DEFICIENCY, Synchronize = true });
            db.Insert(new CDeficiency { ProjectNumber = "24-1001", Type = CDeficiency.eDeficiencyType.NCR, Synchronize = true });
            // Synchronize is false, so this NCR is left out and NCRs shows 1.
            db.Insert(new CDeficiency { ProjectNumber = "24-1001", Type = CDeficiency.eDeficiencyType.NCR, Synchronize = false });

            // The rows are written before the restart, so the menu must build its counts from the
            // stored data at startup.
            Restart();

            Assert.IsType<MainApplication>(StandInPhone.App);
            Assert.IsType<MainActivity>(StandInPhone.CurrentActivity);
            Assert.True(File.Exists(Path.Combine(DataDirectory, "files", "Northwind", Settings.SQLITE_FILE_NAME)));
            Assert.IsType<MenuPage>(Phone.TopPage);
            // Synchronize (5) is the sum of the pending items: 1 form + 2 photos + 2 deficiencies
            // = 5. Buttons with nothing pending show no count.
            Assert.Equal(new[]
            {
                "Crisis Management", "Synchronize (5)", "CLAC Agreements", "Job Contacts", "Project Photos (2)",
                "Drawings", "Forms (1)", "RFIs", "Site Instructions", "Specifications", "Submittals",
                "CCNs", "Expenses", "Purchase Orders", "Variable POs", "ITP", "NCRs (1)", "Punchlist (1)",
            }, Phone.Visible<Button>().Select(b => b.Text));
            // A normal start must raise no alert and record no crash.
            Assert.Empty(Phone.Dialogs);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Each_menu_button_opens_its_page_and_back_returns_to_the_menu()
        {
            // Maps each menu caption to the type name of the page it should push. NCRs and
            // Punchlist both open DeficiencyListPage.
            var pages = new Dictionary<string, string>
            {
                ["Crisis Management"] = "CrisisPage", ["Synchronize"] = "SynchronizePage", ["CLAC Agreements"] = "CollectiveAgreementPage",
                ["Job Contacts"] = "ContactListPage", ["Project Photos"] = "ProjectPhotosListPage", ["Drawings"] = "DrawingListPage",
                ["Forms"] = "FormTemplateListPage", ["RFIs"] = "RFIListPage", ["Site Instructions"] = "SiteInstructionsListPage",
                ["Specifications"] = "SpecificationListPage", ["Submittals"] = "SubmittalListPage", ["CCNs"] = "CCNListPage",
                ["Expenses"] = "ExpensesListPage", ["Purchase Orders"] = "PurchaseOrderListPage", ["Variable POs"] = "VariableItemReceiptListPage",
                ["ITP"] = "ITPItemListPage", ["NCRs"] = "DeficiencyListPage", ["Punchlist"] = "DeficiencyListPage",
            };
            // A phone that has the job list and a job selected, but nobody signed in: the pages need no sync first.
            CSQLite.GetSQLiteConnectionObject().CreateTable<CJob>();
            CSQLite.GetSQLiteConnectionObject().Insert(new CJob { JobNumber = "24-1001", JobName = "Riverside Medical Centre" });
            Settings.SetSelectedJobNumber("24-1001");
            Restart();
            var menu = Phone.TopPage;
            // The comparison is ordered, so the dictionary's key order must match the on-screen
            // button order, and the captions carry no counts.
            Assert.Equal(pages.Keys, Phone.Visible<Button>().Select(b => b.Text));
            foreach (var (button, page) in pages)
            {
                Phone.Tap(button);
                Assert.DoesNotContain(Phone.Dialogs, d => d.Title == "Problem During Navigation");
                Assert.Empty(Phone.Crashes);
                // Index 0 of the navigation stack is the menu root, so index 1 is the page the tap
                // pushed.
                var shown = ((NavigationPage)Xamarin.Forms.Application.Current.MainPage).Navigation.NavigationStack;
                Assert.True(shown.Count > 1 && shown[1].GetType().Name == page, button + " opened " + string.Join(", ", shown.Select(p => p.GetType().Name)));
                // Only these two pages are checked for a title equal to the button caption.
                if (page == "CrisisPage" || page == "CCNListPage") Assert.Equal(button, shown[1].Title);
                // The loop stops once the menu is back on top with no dialog open. The cap of five
                // presses stops a page that never returns from hanging the test.
                for (int i = 0; i < 5 && (Phone.TopPage != menu || Phone.Dialogs.Count > 0); i++) Phone.Back(); // the page's own alert first, then the page
                // Back must not take the app out of the foreground. The screen dump in the message
                // shows where navigation stopped.
                Assert.True(Phone.TopPage == menu && Phone.Dialogs.Count == 0 && Phone.InForeground, "back from " + button + ":\n" + Phone.Screen());
            }
            Assert.Empty(Phone.Crashes);
        }
    }
}
