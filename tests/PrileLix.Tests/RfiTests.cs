// RFIs on the phone against the server stand-in: the list of a job, sorting and filtering, new and edited RFIs,
// saving, attachment and reference files, linked drawings and spec sections, and the RFI PDF.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using PrileLix.CustomControls;
using PrileLix.Device;
using PrileLix.RFIs;
using PrileLix.Utility;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    /// <summary>
    /// Runs the RFI pages on the phone: a job's RFI list and its SQLite copy, reused while younger
    /// than 12 hours, along with sorting, filtering, creating, saving, files, linked drawings and
    /// spec sections, and the PDF. Most tests sign in, sync and open the list through a job. Two
    /// theories instead put a CRFI straight into SQLite through StoreRfi and restart the app.
    /// DocumentPhone adds Phone extension methods that read pickers, rows and the printed screen.
    /// Requests records the HTTP requests the app sends, so a test can check that nothing was
    /// posted.
    /// </summary>
    public class RfiTests : PhoneTest
    {
        /// <summary>
        /// This is a verbatim literal, so it holds the backslash sequence as printed in row text
        /// rather than one escaped character; the list row of the RFI that has a PDF ends with it.
        /// </summary>
        const string Pdf = @"\uF0C2";

        [Fact]
        public void The_RFI_list_of_a_job_comes_from_the_server_into_SQLite_searches_and_changes_job()
        {
            SignInAndSync();
            Phone.Network(false);
            // With the network off and nothing stored yet, opening the list gives the no-internet
            // alert from CPopup and leaves the list empty.
            Phone.OpenList("RFIs", "24-1001");
            Assert.Equal(("Error", CPopup.NoInternetMessage), (Phone.OpenDialog.Title, Phone.OpenDialog.Message));
            Phone.Answer("OK");
            Assert.Empty(Rows("RFIListView"));

            Phone.Network(true);
            // Refresh, with the network back on, fetches the job's RFIs; rows come highest number
            // first and keep the status markup as sent.
            Phone.Tap("Refresh");
            Assert.Equal(new[]
            {
                "I-002 - Issued For Response | Date: 2024-04-03 | Slab edge embed spacing | Due: 2024-04-12",
                "001 - <span style='color:blue;'>Complete</span> | Date: 2024-03-18 | Lobby ceiling height conflict | Due: 2024-03-27 | " + Pdf,
            }, Rows("RFIListView"));
            // The fetched RFIs are also written to SQLite with a fetch time, which a later opening
            // compares against 12 hours.
            var stored = Db.Table<CRFI>().Where(r => r.Job == "24-1001").ToList();
            Assert.Equal(new int?[] { 1701, 1702 }, stored.Select(r => r.RFIID).OrderBy(i => i));
            Assert.All(stored, r => Assert.True(r.LastAPIFetchDate > DateTime.Now.AddMinutes(-5)));

            // Search matches the RFI number regardless of case, and also the subject.
            Phone.Type("RFISearchBar", "i-002");
            Assert.Equal(new[] { "Slab edge embed spacing" }, Phone.RowSubjects());
            Phone.Type("RFISearchBar", "CEILING");
            Assert.Equal(new[] { "Lobby ceiling height conflict" }, Phone.RowSubjects());

            // The job button is labelled with the job number; picking another job reloads the list
            // and keeps that choice in Settings.
            Phone.Tap("24-1001");
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal(new[] { "AHU-2 access clearance" }, Phone.RowSubjects());
            Assert.Equal("24-1002", Settings.GetSelectedJobNumber());
            Assert.Empty(Phone.Crashes);
        }

        // The stored list stands for 12 hours; an older one is replaced by the server's.
        [Theory]
        [InlineData(13, new[] { "Slab edge embed spacing", "Lobby ceiling height conflict" })]
        [InlineData(1, new[] { "Kept on the phone" })]
        public void A_stored_RFI_list_is_fetched_again_once_older_than_12_hours(int hoursOld, string[] subjects)
        {
            SignIn();
            // The stored row is dated hoursOld hours back. At 13 it is stale, so the server's two
            // RFIs replace it; at 1 it is still shown on its own.
            StoreRfi(new CRFI { RFIID = 1799, RFINumber = 9, Subject = "Kept on the phone", LastAPIFetchDate = DateTime.Now.AddHours(-hoursOld) });
            Phone.Tap("RFIs");
            Assert.Equal(subjects, Phone.RowSubjects());
        }

        [Fact]
        public void RFIs_sort_by_date_or_number_and_filter_by_status_and_type()
        {
            SignInAndSync();
            Phone.OpenList("RFIs", "24-1001");
            // The default sort is by number, descending.
            Assert.Equal(new[] { "Slab edge embed spacing", "Lobby ceiling height conflict" }, Phone.RowSubjects());

            Phone.Tap("RFISortIcon");
            Assert.Equal(new[] { "Doc Number", "Descending" }, new[] { "SortByPicker", "SortOrderPicker" }.Select(Phone.Picked));
            Phone.Pick("SortByPicker", "Date Created");
            Phone.Pick("SortOrderPicker", "Ascending");
            Phone.Tap("Apply");
            Assert.Equal(new[] { "Lobby ceiling height conflict", "Slab edge embed spacing" }, Phone.RowSubjects());
            // Sorting alone leaves the icon dark grey; only a filter turns it orange.
            Assert.Equal(Color.DarkGray, Phone.Find<Label>("RFISortIcon").TextColor);

            Phone.Tap("RFISortIcon");
            Phone.Tap("Filter By Status");
            Phone.PickItems("Issued For Response");
            // The status page reports how many items are switched on.
            Assert.Equal("1 Items Selected", Phone.Texts().Last(t => t.Contains("Selected")));
            Phone.Tap("Apply");
            Assert.Equal(new[] { "Slab edge embed spacing" }, Phone.RowSubjects());
            Assert.Equal(Color.Orange, Phone.Find<Label>("RFISortIcon").TextColor);

            Phone.Tap("RFISortIcon");
            Phone.Tap("Filter By Type");
            // Filters combine, so the type filter applies on top of the status filter.
            Phone.PickItems("External");
            Phone.Tap("Apply");
            Assert.Empty(Phone.RowSubjects()); // the only Issued For Response RFI is Internal
        }

        [Fact]
        public void A_new_RFI_takes_its_fields_and_three_contacts_and_an_existing_one_shows_its_answers_read_only()
        {
            SignInAndSync();
            Phone.OpenList("RFIs", "24-1002");
            Phone.Tap("New RFI");
            Assert.Equal("New RFI", Phone.TopPage.Title);
            // A new RFI starts with these defaults already picked.
            Assert.Equal(new[] { "External", "Draft", "Medium" }, new[] { "TypePicker", "StatusPicker", "PriorityPicker" }.Select(Phone.Picked));
            Phone.Type("SubjectEntry", "Louvre size at AHU-2");
            Phone.Pick("TypePicker", "Subcontractors");
            Phone.Pick("StatusPicker", "Issued For Response");
            Phone.Pick("PriorityPicker", "High");
            Phone.Toggle("PreConstructionCheckBox");
            // Screen prints the received date as an unset picker showing its placeholder.
            Assert.Contains("date picker ReceivedDate: (placeholder: Tap to select...)", Phone.Screen());
            Assert.DoesNotContain(Phone.Visible<DatePicker>(), d => d.StyleId == "DueDate"); // not set, not shown
            Phone.Tap("Due Date"); // the row opens the date dialog
            Phone.Date("DueDate", new DateTime(2025, 1, 15));
            Phone.Date("ReceivedDate", DateTime.Today); // the day the dialog opens at
            // Each contact field opens a searchable contact page, where PickContact searches and
            // selects.
            Phone.PickContact("AssignedToLabel", "oli");
            Phone.PickContact("ReceivedFromLabel", "ben");
            Phone.Tap("CreatedByLabel");
            Phone.Type("ContactSearchBar", "oli");
            Assert.Empty(Phone.Rows("ContactListView")); // "Created By" lists employees only
            Phone.Type("ContactSearchBar", "mark");
            // Selects the employee found, in the same way PickContact selects.
            Phone.Select("ContactListView", "0");
            // Contacts show their company in brackets, while the employee chosen as creator shows
            // the name alone.
            Assert.Equal(new[] { "Mark Chen", "Ben Ortiz (Solid Pour Concrete)", "Olivia Grant (Studio North Architects)" },
                new[] { "CreatedByLabel", "ReceivedFromLabel", "AssignedToLabel" }.Select(l => Phone.Find<Label>(l).Text));
            Phone.Tap("SaveButton");
            // The message carries the number the new RFI received, and it ends with a space.
            Assert.Equal("Your RFI PS-002 has been successfully uploaded ", Phone.OpenDialog.Message);
            Phone.Answer("OK");

            // Refresh reloads the list and the SQLite copy, where the saved values are then
            // checked.
            Phone.Tap("Refresh");
            var saved = Db.Table<CRFI>().Single(r => r.Subject == "Louvre size at AHU-2");
            Assert.Equal((CRFI.eType.Subcontractors, CRFI.eStatus.Issued_For_Response, CRFI.eUrgency.High, true), (saved.Type, saved.Status, saved.Urgency, saved.PreConstruction));
            Assert.Equal((new DateTime(2025, 1, 15), DateTime.Today), (saved.DueDate, saved.ReceivedDate.Value));
            // Both contacts are stored by ID, and the creator is stored by name and employee
            // number.
            Assert.Equal((703, 704, "Mark Chen", "E1002"), (saved.AssignedToContactID, saved.ReceivedFromContactID, saved.CreatedByName, saved.CreatedByEmpNo));

            Phone.Select("RFIListView", "Louvre size");
            // Reopening the new RFI shows the received date that was saved.
            Assert.Equal(DateTime.Today, Phone.Find<DatePickerCtrl>("ReceivedDate").Date);
            Phone.Back();
            Phone.Select("RFIListView", "001");
            // The title of an existing RFI shows its number without the leading zeros that the
            // list shows.
            Assert.Equal("Edit RFI #1", Phone.TopPage.Title);
            // Type and pre-construction are locked on an RFI that already exists.
            Assert.False(Phone.Find<Picker>("TypePicker").IsEnabled);
            Assert.False(Phone.Find<CheckBox>("PreConstructionCheckBox").IsEnabled);
            Assert.Contains("Under review with the mechanical engineer.", Phone.Texts());
            // The answer is shown as plain text, never inside an editable view.
            Assert.DoesNotContain(Phone.Visible<InputView>(), v => v.Text == "Under review with the mechanical engineer.");
        }

        [Fact]
        public void Saving_an_RFI_uploads_it_and_puts_it_on_top_of_the_list_and_a_failed_save_adds_nothing()
        {
            SignInAndSync();
            Phone.OpenList("RFIs", "24-1001");
            Phone.Tap("New RFI");
            Phone.Type("SubjectEntry", "Stair nosing detail");
            Phone.Pick("TypePicker", "Internal");
            Phone.Tap("SaveButton");
            // The new RFI is numbered I-003, following the job's I-002.
            Assert.Equal(("Success", "Your RFI I-003 has been successfully uploaded "), (Phone.OpenDialog.Title, Phone.OpenDialog.Message));
            Phone.Answer("OK");
            Assert.IsType<RFIListPage>(Phone.TopPage);
            // The saved RFI goes to the top of the list, in Draft and dated today.
            Assert.StartsWith("I-003 - Draft | Date: " + DateTime.Now.ToString("yyyy-MM-dd") + " | Stair nosing detail", Rows("RFIListView")[0]);
            // Its row is coloured orange through its bound CRFI.
            Assert.Equal("Orange", ((CRFI)Phone.Rows("RFIListView")[0].BindingContext).CollectionViewBackgroundColor);

            Phone.Tap("New RFI");
            Phone.Type("SubjectEntry", "Never sent");
            Phone.Network(false);
            // Offline, the save fails at the metadata upload and the edit page stays open.
            Phone.Tap("SaveButton");
            Assert.StartsWith("We failed to save RFI details (metadata) to the API.", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Assert.IsType<RFIEditPage>(Phone.TopPage);
            Phone.Back();
            // The failed RFI is not added: the list holds the two fetched RFIs plus the one that
            // was saved.
            Assert.Equal(3, Rows("RFIListView").Count);

            Phone.Network(true);
            Phone.Tap("Refresh");
            // After a refresh, the server's list puts the saved RFI first, numbered 3.
            Assert.Equal(new[] { "Stair nosing detail", "Slab edge embed spacing", "Lobby ceiling height conflict" }, Phone.RowSubjects());
            Assert.Equal(3, Db.Table<CRFI>().Single(r => r.Subject == "Stair nosing detail").RFINumber);
        }

        // An RFI whose type, status or priority the app does not know (sent by a newer portal) cannot be saved nor
        // turned into a PDF: each gives its alert and nothing is posted.
        [Theory]
        [InlineData(9, 10, 30, "You have to enter a type to save an RFI")]
        [InlineData(1, 30, 30, "You have to enter a status to save an RFI")]
        [InlineData(1, 10, 20, "You have to enter a priority to save an RFI")]
        public void An_RFI_without_type_status_or_priority_is_neither_saved_nor_printed(int type, int status, int urgency, string alert)
        {
            SignIn();
            // The casts give enum values the app has no choice for; each data row puts the field
            // its alert names out of range.
            StoreRfi(new CRFI { RFIID = 1702, RFINumber = 2, Subject = "Unknown choice", Type = (CRFI.eType)type, Status = (CRFI.eStatus)status, Urgency = (CRFI.eUrgency)urgency, LastAPIFetchDate = DateTime.Now });
            Phone.Tap("RFIs");
            // Opens the stored RFI, which is the list's only row.
            Phone.Select("RFIListView", "0");
            // Recording starts here, so only requests from the save and PDF taps are counted.
            var posted = Requests.Record();
            Phone.Tap("SaveButton");
            Assert.Equal(alert, Phone.OpenDialog.Message);
            Phone.Answer("OK");
            // The PDF button first tries the same save, so it shows the same alert and then
            // refuses the PDF.
            Phone.Tap("PDFButton");
            Assert.Equal(alert, Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Assert.Equal("Invalid RFI, cannot download a PDF at this time.", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            // Neither tap sent a POST.
            Assert.DoesNotContain(posted, r => r.StartsWith("POST"));
            // The button returns to its Download text once the attempt ends.
            Assert.Equal("Download", Phone.Find<Button>("PDFButton").Text);
        }

        [Fact]
        public void Attachment_and_reference_files_are_added_opened_and_deleted_with_the_RFI()
        {
            SignInAndSync();
            Phone.OpenList("RFIs", "24-1001");
            Phone.Select("RFIListView", "001");
            // Tapping a file name opens the file, and Phone.Reports records the path that was
            // opened.
            Phone.Tap("ceiling-clash.jpg");
            Assert.Contains(Phone.Reports, r => r.EndsWith("/ceiling-clash.jpg"));

            // HandFile queues the file that the next file pick returns.
            Phone.HandFile(TempFile("site-note.txt", "note"));
            Phone.Tap("Add Attachment");
            Phone.HandFile(TempFile("detail-7.pdf", "%PDF-1.4 detail"));
            Phone.Tap("Add Reference");
            Phone.Tap("Add Reference"); // nothing handed: the pick is cancelled
            // Attachments are listed before references, and the cancelled pick adds nothing.
            Assert.Equal(new[] { "ceiling-clash.jpg", "site-note.txt", "detail-7.pdf" }, Phone.FileRows());
            Phone.Tap("site-note.txt");
            Assert.Contains(Phone.Reports, r => r.EndsWith("/site-note.txt"));

            // Deleting asks for confirmation: Yes removes the note, while No keeps the image.
            Phone.Tap(Phone.DeleteBoxOf("site-note.txt"));
            Phone.Answer("Yes");
            Phone.Tap(Phone.DeleteBoxOf("ceiling-clash.jpg"));
            Phone.Answer("No");
            Assert.Equal(new[] { "ceiling-clash.jpg", "detail-7.pdf" }, Phone.FileRows());
            Phone.Tap(Phone.DeleteBoxOf("ceiling-clash.jpg"));
            Assert.Equal("Are you sure you want to delete this?", Phone.OpenDialog.Message);
            Phone.Answer("Yes");
            Assert.Equal(new[] { "detail-7.pdf" }, Phone.FileRows());
            // With both attachments gone, the attachment section shows its empty text.
            Assert.Contains("No attachments.", Phone.Texts());
            Phone.Tap("SaveButton");
            // Saving ends on its alert's OK, which returns to the list.
            Phone.Answer("OK");

            Phone.Select("RFIListView", "001");
            // Reopened, the RFI shows only the reference, and SQLite holds a single file for RFI
            // 1701, typed REFERENCE.
            Assert.Equal(new[] { "detail-7.pdf" }, Phone.FileRows());
            var files = Db.Table<CFileAttachment>().Where(f => f.RecordID == 1701 && f.RecordType == CFileAttachment.eRecordType.RFI).ToList();
            Assert.Equal(("detail-7.pdf", CFileAttachment.eDocumentType.REFERENCE), (files.Single().OriginalFilename, files.Single().DocumentType));
        }

        [Fact]
        public void Drawings_and_spec_sections_are_linked_opened_and_unlinked()
        {
            SignInAndSync();
            Phone.OpenList("RFIs", "24-1001");
            Phone.Select("RFIListView", "I-002");
            Phone.Tap("Link Drawing");
            // Drawing rows join number, revision and title with dashes.
            Assert.Equal(new[] { "S-201-0-Foundation Plan", "A-101-1-Ground Floor Plan" }, Phone.Rows("DrawingsListView").Select(r => Phone.RowTexts(r)[0]));
            Phone.Select("DrawingsListView", "S-201");
            Phone.Tap("Link Specification");
            Phone.Select("SpecificationListView", "03 30 00");
            Phone.Tap("Link Specification");
            Phone.Select("SpecificationListView", "09 21 16");
            Phone.Tap(Phone.DeleteBoxOf("09 21 16-Gypsum Board Assemblies")); // linked by mistake: taken off before saving
            // Removing a link asks with its own message, different from the one for deleting a
            // file.
            Assert.Equal("Are you sure you want to remove this link?", Phone.OpenDialog.Message);
            Phone.Answer("Yes");
            Phone.Tap("SaveButton");
            Phone.Answer("OK");

            // After saving and refreshing, the page shows the links the server kept: the drawing
            // and the first spec section.
            Phone.Tap("Refresh");
            Phone.Select("RFIListView", "I-002");
            Assert.Equal(new[] { "S-201-0-Foundation Plan", "03 30 00-Cast-in-Place Concrete" }, Phone.LinkRows());
            Phone.Tap("S-201-0-Foundation Plan");
            // Opening a linked drawing opens its file, which is named with its number and
            // revision.
            Assert.Contains(Phone.Reports, r => r.EndsWith("/S-201 rev 0.pdf"));

            Phone.Tap(Phone.DeleteBoxOf("S-201-0-Foundation Plan"));
            Phone.Answer("Yes");
            Phone.Tap("SaveButton");
            Phone.Answer("OK");
            Phone.Tap("Refresh");
            Phone.Select("RFIListView", "I-002");
            Assert.Equal(new[] { "03 30 00-Cast-in-Place Concrete" }, Phone.LinkRows());
            // With the drawing unlinked, the drawings section shows its empty text.
            Assert.Contains("No related drawings.", Phone.Texts());
        }

        [Fact]
        public void The_RFI_PDF_is_made_on_save_then_downloaded_and_opened_and_offline_it_is_refused()
        {
            SignInAndSync();
            Phone.OpenList("RFIs", "24-1001");
            Phone.Select("RFIListView", "001");
            // The PDF button saves the RFI, then downloads and opens the PDF.
            Phone.Tap("PDFButton");
            Assert.Null(Phone.OpenDialog); // no "not the latest copy" warning
            Assert.Contains(Phone.Reports, r => r.EndsWith("/RFI 001.pdf"));
            // The opened file is reported with the PDF media type.
            Assert.Contains("  type: application/pdf", Phone.Reports);
            var rfi = ((RFIEditPage)Phone.TopPage).SelectedRFI;
            var pdf = Db.Table<CFileAttachment>().Single(f => f.RecordType == CFileAttachment.eRecordType.RFI_PDF_CACHE && f.RecordID == 1701);
            // The cached PDF carries the RFI's last modified date as its creation date.
            Assert.Equal(rfi.LastModifiedDate, pdf.CreatedDate);
            Assert.True(File.Exists(pdf.GetCachedFilePath()));
            // The cached file on disk starts with the PDF header "%PDF".
            Assert.Equal("%PDF", File.ReadAllText(pdf.GetCachedFilePath()).Substring(0, 4));

            Phone.Back();
            Phone.Tap("New RFI");
            Phone.Network(false);
            // Offline, the new RFI cannot be saved first, so the PDF is refused after the save
            // alert.
            Phone.Tap("PDFButton");
            Assert.StartsWith("We failed to save RFI details (metadata)", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Assert.Equal("Invalid RFI, cannot download a PDF at this time.", Phone.OpenDialog.Message);
        }

        /// <summary>
        /// Each use asks CSQLite for the app's connection, so the tests read the same database the
        /// app writes.
        /// </summary>
        static SQLite.SQLiteConnection Db => CSQLite.GetSQLiteConnectionObject();

        // An RFI of job 24-1001 kept on the phone, signed in, the job selected; then the app starts again.
        void StoreRfi(CRFI rfi)
        {
            // The RFI always goes into job 24-1001, whatever job the caller set.
            rfi.Job = "24-1001";
            // The CRFI tables are created first, since the insert needs them.
            CRFI.GenerateRequiredTables(Db);
            Db.Insert(rfi);
            Settings.SetSelectedJobNumber("24-1001");
            // Restarting makes the app open on the stored row and the selected job.
            Restart();
        }

        /// <summary>
        /// Writes the text to a file of that name in the handed folder under DataDirectory,
        /// creating the folder and replacing any file already there, and returns the path for
        /// HandFile.
        /// </summary>
        string TempFile(string name, string text)
        {
            var path = Path.Combine(DataDirectory, "handed", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }

    // What the user does and sees on the document pages, shared by the RFI and document tests.
    static class DocumentPhone
    {
        // A menu list page, and the job picked in the job list it opens with.
        public static void OpenList(this Phone phone, string menuButton, string job)
        {
            phone.Tap(menuButton);
            phone.Select("JobsListView", job);
        }


        /// <summary>
        /// Returns the text of the selected item, or null when SelectedIndex is negative, meaning
        /// nothing is picked.
        /// </summary>
        public static string Picked(this Phone phone, string picker)
        {
            var p = phone.Find<Picker>(picker);
            return p.SelectedIndex < 0 ? null : p.Items[p.SelectedIndex];
        }

        /// <summary>
        /// Reads the subject from each row's bound CRFI, so row markup and layout do not affect the
        /// comparison.
        /// </summary>
        public static string[] RowSubjects(this Phone phone) => phone.Rows("RFIListView").Select(r => ((CRFI)r.BindingContext).Subject).ToArray();

        // Switches on the named items of a multiple choice page (searching each), then saves.
        public static void PickItems(this Phone phone, params string[] items)
        {
            foreach (var item in items)
            {
                phone.Type("GenericSearchBar", item);
                phone.Tap("#3"); // the only row's switch
            }
            // Saves once, after every item has been switched on.
            phone.Tap("Save");
        }

        /// <summary>
        /// Opens the contact page from a field's label, searches for the text, and selects the
        /// result by the key "0".
        /// </summary>
        public static void PickContact(this Phone phone, string field, string search)
        {
            phone.Tap(field);
            phone.Type("ContactSearchBar", search);
            phone.Select("ContactListView", "0");
        }

        // The RFI page's file rows (attachments, then references) and link rows (drawings, then specs) still shown.
        public static string[] FileRows(this Phone phone) => RowsIn(phone, "AttachmentFilesStack", "ReferenceFilesStack");
        public static string[] LinkRows(this Phone phone) => RowsIn(phone, "RelatedDrawingsStack", "RelatedSpecsStack");

        /// <summary>
        /// Takes the visible rows of each stack in the given order, casts each row to a Grid and
        /// reads its second Label, the name column; the cast throws when a row is not a Grid.
        /// </summary>
        static string[] RowsIn(Phone phone, params string[] stacks)
            => stacks.SelectMany(s => phone.Find<StackLayout>(s).Children.Where(c => c.IsVisible))
                .Select(row => ((Grid)row).Children.OfType<Label>().ElementAt(1).Text).ToArray();

        // "#N" of the delete box printed in the row that shows the text.
        public static string DeleteBoxOf(this Phone phone, string text)
        {
            // Screen prints one element per line. The line "label: " plus the text is found
            // exactly, then the last tap-area BoxView line above it supplies the bracketed number:
            // "BoxView: tap area [12]" followed by "label: site-note.txt" yields "#12". If the
            // label is missing, the index is -1, nothing comes before it and Last throws.
            var lines = phone.Screen().Split('\n');
            int at = Array.FindIndex(lines, l => l.Trim() == "label: " + text);
            return "#" + Regex.Match(lines.Take(at).Last(l => l.Contains("BoxView: tap area")), @"\[(\d+)\]").Groups[1].Value;
        }
    }

    // The web requests the app sends (method and path) from the moment Record is called.
    static class Requests
    {
        /// <summary>
        /// Shared by every Record call; entries are added from the listener's callbacks, and each
        /// change takes the lock on this list.
        /// </summary>
        static readonly List<string> sent = new List<string>();
        /// <summary>
        /// Set on the first call, so the listener subscriptions are made once and then reused.
        /// </summary>
        static bool listening;

        public static IReadOnlyList<string> Record()
        {
            // Each call starts a fresh record, dropping requests that were sent earlier.
            lock (sent) sent.Clear();
            if (!listening)
            {
                listening = true;
                // AllListeners reports every DiagnosticListener, including ones created later;
                // only the HttpClient handler's listener is followed.
                DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
                {
                    if (l.Name == "HttpHandlerDiagnosticListener") l.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        // Keeps only the start event of each outgoing request; the
                        // HttpRequestMessage is read by reflection from the payload's Request
                        // property and stored as the method and the path without its query.
                        if (e.Key == "System.Net.Http.HttpRequestOut.Start" && e.Value.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage m)
                            lock (sent) sent.Add(m.Method + " " + m.RequestUri.AbsolutePath);
                    }));
                }));
            }
            // Returns the live list rather than a copy, so the caller sees requests added after
            // this call.
            return sent;
        }

        /// <summary>
        /// Wraps a delegate as an observer, ignoring errors and completion.
        /// </summary>
        sealed class Observer<T>(Action<T> next) : IObserver<T>
        {
            public void OnNext(T value) => next(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
