// Forms: templates, filling every field type, comments, drafts, submitting, deleting, PDFs, copying, unsaved forms,
// signatures, attachments and My Forms, through the real pages on the phone against the server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PrileLix.CustomControls;
using PrileLix.Forms;
using PrileLix.Model;
using PrileLix.Utility;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace PrileLix.Tests
{
    /// <summary>
    /// Drives FormPage and the pages around it on the phone, then checks the results in the local
    /// SQLite tables through Db and on the server through ServerForms; the helpers at the end find
    /// fields by the text that the screen prints.
    /// </summary>
    public class FormsTests : PhoneTest
    {
        /// <summary>
        /// Titles of the two synchronized templates: Daily allows drafts and Copy Last, Pour allows
        /// neither, and Pour's forms carry TemplateID 102.
        /// </summary>
        const string Daily = "Daily Site Safety Inspection", Pour = "Concrete Pour Checklist";

        [Fact]
        public void Template_list_alerts_when_none_is_stored_then_lists_the_synchronized_ones_and_searches_by_name()
        {
            // SignIn without a sync leaves no templates, so Forms alerts; the sync started from
            // that page fills the list, and Back returns to it.
            SignIn();
            Phone.Tap("Forms");
            Assert.StartsWith("There aren't any locally stored forms", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Phone.Tap("SynchronizeButton");
            Phone.Tap("Start Syncing");
            Phone.Answer("OK");
            Phone.Back();
            Assert.Equal(new[] { Daily, Pour }, Rows("FormTemplateListView"));
            // Searching "POUR" matches "Concrete Pour Checklist", so the template search ignores
            // case.
            Phone.Type("FormTemplateSearchBar", "POUR");
            Assert.Equal(new[] { Pour }, Rows("FormTemplateListView"));
            Phone.Tap("My Forms");
            Assert.IsType<MyFormsListPage>(Phone.TopPage);
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void A_new_form_gets_the_defaults_of_its_fields()
        {
            SignInAndSync();
            OpenTemplate(Pour);
            // Pour date defaults to today; the start time is parsed in "h:mm tt" with the phone's
            // locale, which gives today's date, so Now minus it stays within two minutes, for
            // example 10:31:40 against "10:31 AM" is 40 seconds.
            Assert.Equal(DateTime.Today, Phone.Find<DatePickerCtrl>(At("Pour date", "date picker")).Date);
            var time = DateTime.ParseExact(Phone.Find<Entry>(At("Pour start time", "entry")).Text, "h:mm tt", Device.Phone.Locale);
            Assert.InRange(DateTime.Now - time, TimeSpan.Zero, TimeSpan.FromMinutes(2));
            // Prepared by is filled in with the signed-in user's name.
            Assert.Equal("Jane Doe", Phone.Find<Entry>(At("Prepared by", "entry")).Text);
            Assert.DoesNotContain("Save Draft", Phone.Texts()); // the template allows no drafts
            Phone.Back();
            OpenTemplate(Daily);
            // Daily's Inspector drop-down preselects the user in the "Doe, Jane" form of the
            // employee list.
            Assert.Equal("Doe, Jane", Field("Inspector").FieldValue.SelectedDropDownOption?.Text);
            Assert.Equal("", Phone.Find<Entry>(At("Form Number", "entry")).Text ?? ""); // no time: these fields prefill nothing
            Assert.Equal("", Phone.Find<Entry>(At("Location on site", "entry")).Text ?? "");
            Assert.Contains("Save Draft", Phone.Texts());
            Assert.Contains("date picker: (placeholder: Tap to select...)", Phone.Screen()); // Inspection Date: no default
            // The first Submit flags Inspection Date; after the date is set, the second Submit is
            // still answered with OK, and the test checks only that this field no longer counts as
            // unfilled.
            Phone.Tap("Submit");
            Phone.Answer("OK");
            Assert.True(Field("Inspection Date").IsNotFilled);
            Phone.Date(At("Inspection Date", "date picker"), DateTime.Today); // the day the dialog opens at
            Phone.Tap("Submit");
            Phone.Answer("OK");
            Assert.False(Field("Inspection Date").IsNotFilled);
            // Opened for a parent record, the job field takes the record's job.
            var template = CFormTemplate.GetFromStorage(new CFormTemplateSearchCriteria { TemplateID = 101 }).Single();
            var page = new FormPage(template, new CRecordRelation { Job = "24-1002" });
            Assert.Equal("24-1002", page.SelectedFormTemplate.Sections[0].FormFields.Single(f => f.FieldName == "Job").FieldValue.SelectedDropDownOption?.Job);
        }

        [Fact]
        public void Every_field_type_takes_its_value_through_its_template_and_is_saved()
        {
            SignInAndSync();
            // note.txt is handed to the file picker below and must be saved under its own name.
            File.WriteAllText(Path.Combine(DataDirectory, "note.txt"), "site note");
            OpenTemplate(Daily);
            // At finds each element by the field label and the element text on the printed screen,
            // so renaming a label breaks the lookup.
            Phone.Tap(At("Job", "tap area"));
            Phone.Select("ListView", "24-1001 - Riverside Medical Centre");
            Phone.Type(At("Form Number", "entry"), "FN-7");
            Phone.Type(At("Location on site", "entry"), "Level 3");
            Phone.Date(At("Inspection Date", "date picker"), new DateTime(2024, 5, 1));
            PickContact("Inspector", "Chen", "Mark Chen");
            PickContact("Site contact", "Sarah", "Sarah Lee");
            // "Bob Smith" isn't a contact, so the list offers it as an external option, with the
            // external-option prefix on the row.
            PickContact("Crew lead", "Bob Smith", "## External Option ## - Bob Smith");
            Phone.Tap(At("Weather", "tap area"));
            Phone.Select("ListView", "Overcast");
            // With no label, At matches the first check box on the screen.
            Phone.Toggle(At("check box"));
            Phone.Tap(At("PPE worn", "Yes"));
            Phone.Tap(At("Scaffolding condition", "Safe"));
            Phone.Tap(At("Excavation shoring", "Warn"));
            Phone.Type(At("Observations", "editor"), "Tidy site");
            Phone.Tap(At("Describe the Hazard", "High"));
            Phone.Type(At("Describe the Hazard", "editor"), "Open trench");
            Phone.Tap(At("Control Measures", "Low"));
            Phone.Type(At("Control Measures", "editor"), "Barricaded");
            Phone.Type(At("Control Measures", "entry"), "Fix fence");
            // This is the tap area that follows the entry inside Control Measures, which opens the
            // employee list for the action item.
            Phone.Tap(At("Control Measures", "entry", "tap area"));
            Phone.Select("ListView", "Becker, Tom");
            Phone.Tap(At("Control Measures", "Done"));
            // HandFile and HandPhoto come before the tap that reads them; Attach Media is tapped
            // with nothing handed and adds safety-poster.jpg.
            Phone.HandFile(Path.Combine(DataDirectory, "note.txt"));
            Phone.Tap("Attach File");
            Phone.HandPhoto(Photo());
            Phone.Tap("Take Photo");
            Phone.Tap("Attach Media");
            Assert.Contains("Mark Chen (Velromex Construction Ltd.)", Phone.Texts());
            Assert.Contains("Bob Smith", Phone.Texts());
            Phone.Tap("Save Draft");
            Assert.Equal("Your form has been successfully saved.", Phone.OpenDialog.Message);
            Phone.Answer("OK");

            // The new draft is the only form without a server FormID, because the synchronized one
            // already has 5001.
            var form = Db.Table<CForm>().Single(f => f.FormID == null);
            Assert.Equal((CForm.eStatus.DRAFT, false), (form.Status, form.IsSynchronized));
            // The rows are keyed by FieldID; ToList runs the SQLite query before the dictionary is
            // built.
            var data = Db.Table<CFormData>().Where(d => d.FormID == form.SQLiteID).ToList().ToDictionary(d => d.FieldID);
            // Packs the six columns as "int|int2|varchar|text|text2|date", so "701|||Sarah Lee
            // (Acme Drywall Ltd.)||" means ValueInt 701 plus the display text.
            string Value(int field) { var d = data[field]; return $"{d.ValueInt}|{d.ValueInt2}|{d.ValueVarChar}|{d.ValueText}|{d.ValueText2}|{d.ValueDate:yyyy-MM-dd}"; }
            Assert.Equal("||24-1001|24-1001 - Riverside Medical Centre||", Value(3003));
            Assert.Equal("||FN-7|||", Value(3004));
            Assert.Equal("||Level 3|||", Value(3005));
            Assert.Equal("|||||2024-05-01", Value(3006));
            // An employee keeps its code in ValueVarChar beside the name, a contact keeps its ID
            // in ValueInt, and the external Crew lead keeps -1 and "EXTERNAL" with the typed name.
            Assert.Equal("||E1002|Mark Chen (Velromex Construction Ltd.)||", Value(3007));
            Assert.Equal("701|||Sarah Lee (Acme Drywall Ltd.)||", Value(3008));
            Assert.Equal("-1||EXTERNAL|Bob Smith||", Value(3028));
            Assert.Equal("3902|||Overcast||", Value(3009));
            // The check box, the yes/no field and the two three-way toggles keep their choice in
            // ValueInt, in tap order: ticked 1, Yes 1, Safe 2, Warn 3.
            Assert.Equal(new int?[] { 1, 1, 2, 3 }, new[] { 3010, 3011, 3012, 3013 }.Select(f => data[f].ValueInt));
            Assert.Equal("|||Tidy site||", Value(3014));
            // The hazard assessment keeps both ratings and both texts in one row: High as 1 in
            // ValueInt, Low as 3 in ValueInt2.
            Assert.Equal("1|3||Open trench|Barricaded|", Value(3015));
            Assert.Equal("1||E1004|Fix fence||", Value(3016));
            // Attachments hang off the data row of field 3018 by RecordID, in the order they were
            // added.
            Assert.Equal(new[] { "note.txt", "Camera Photo.jpg", "safety-poster.jpg" },
                Db.Table<CFileAttachment>().ToList().Where(f => f.RecordID == data[3018].SQLiteID).Select(f => f.OriginalFilename));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void A_field_comment_is_saved_with_changes_and_colours_its_icon()
        {
            SignInAndSync();
            OpenTemplate(Daily);
            // Here the first tap area after the label is the field's comment icon, which opens a
            // CommentsPage.
            Phone.Tap(At("Location on site", "tap area"));
            Assert.IsType<CommentsPage>(Phone.TopPage);
            Phone.Type("TextEditor", "Ask the GC about access");
            Phone.Tap("Save Changes");
            // A field with a comment shows its icon in #FF7800, and one without stays gray.
            Assert.Equal(Color.FromHex("#FF7800"), IconOf("Location on site").TextColor);
            Assert.Equal(Color.Gray, IconOf("Form Number").TextColor);
            Phone.Tap("Save Draft");
            Phone.Answer("OK");
            // The comment is stored in the Comments column of the field's row for this draft,
            // found by the form's local SQLiteID.
            Assert.Equal("Ask the GC about access", Db.Table<CFormData>().Single(d => d.FieldID == 3005 && d.FormID == Page.SelectedForm.SQLiteID).Comments);
        }

        [Fact]
        public void Saving_a_draft_keeps_the_form_to_reopen_from_My_Forms()
        {
            SignInAndSync();
            OpenTemplate(Daily);
            Phone.Type(At("Location on site", "entry"), "Roof");
            Phone.Tap("Save Draft");
            Phone.Answer("OK");
            Phone.Back();
            Phone.Tap("My Forms");
            // My Forms rows show the location as "Loc: ...", so selecting by that text opens this
            // draft.
            Phone.Select("MyFormListView", "Loc: Roof");
            Assert.Equal("Roof", Phone.Find<Entry>(At("Location on site", "entry")).Text);
            Assert.Equal("Roof", Db.Table<CFormData>().Single(d => d.FieldID == 3005 && d.FormID == Page.SelectedForm.SQLiteID).ValueVarChar);
        }

        [Fact]
        public void Submit_marks_the_unfilled_mandatory_fields_then_submits_and_posts_the_form()
        {
            SignInAndSync();
            OpenTemplate(Pour);
            Phone.Tap("Submit");
            Assert.Equal("A required field was left unfilled. Please fill out any required fields.", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            // Only these three Pour fields are flagged, because the date, start time and Prepared
            // by are already filled by their defaults.
            Assert.Equal(new[] { "Job", "Formwork inspected", "Foreman signature" },
                Page.SelectedFormTemplate.Sections.SelectMany(s => s.FormFields).Where(f => f.IsNotFilled).Select(f => f.FieldName));
            // TemplateOf is the outermost view bound to the field, and a flagged field turns it
            // #FFE6E6.
            Assert.Equal(Color.FromHex("#FFE6E6"), TemplateOf("Job").BackgroundColor);
            Phone.Tap(At("Job", "tap area"));
            Phone.Select("ListView", "24-1002 - Northgate Public Library");
            Phone.Tap(At("Formwork inspected", "Complete"));
            Phone.Tap("Tap to sign...");
            // Sign Later saves no drawing; the posted data then carries SignatureStatus 5 for
            // field 3024.
            Phone.Toggle("Sign Later");
            Phone.Tap("Save");
            Assert.Contains("Set to Sign later", Phone.Texts());
            Phone.Tap("Submit");
            // Submit asks for confirmation, and Yes posts the form and goes back to the template
            // list.
            Phone.Answer("Yes");
            Assert.Equal("Your form has been successfully submitted.", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Assert.IsType<FormTemplateListPage>(Phone.TopPage);

            var form = Db.Table<CForm>().Single(f => f.TemplateID == 102);
            // Locally the form is SUBMITTED, dated today and synchronized; on the server it has
            // Status 10, the picked job and the user name.
            Assert.Equal((CForm.eStatus.SUBMITTED, DateTime.Today, true), (form.Status, form.SubmittedDate, form.IsSynchronized));
            var posted = ServerForms().Single(f => (int)f["TemplateID"] == 102);
            Assert.Equal((10, "24-1002", "jane.doe"), ((int)posted["Status"], (string)posted["Job"], (string)posted["SubmittedBy"]));
            Assert.Contains(posted["Data"], d => (int)d["FieldID"] == 3024 && (int)d["SignatureStatus"] == 5);
        }

        [Fact]
        public void Deleting_a_draft_removes_it_and_a_synced_one_is_marked_deleted_for_the_next_sync()
        {
            SignInAndSync();
            SaveDraft("Roof");
            Phone.Tap("Delete");
            Phone.Answer("Yes");
            Assert.Empty(Db.Table<CForm>().Where(f => f.FormID == null).ToList());
            // Deleting an unposted draft removes its form and all its values, and only the
            // synchronized form 5001 keeps data rows.
            Assert.Empty(Db.Table<CFormData>().Where(d => d.FormID != 5001).ToList());

            SaveDraft("Basement");
            Phone.Tap("PDF"); // posts the draft: it gets its server FormID
            int id = Page.SelectedForm.FormID.Value;
            Phone.Tap("Delete");
            Phone.Answer("Yes");
            var deleted = Db.Table<CForm>().Single(f => f.FormID == id);
            // A form the server knows is only flagged Deleted and marked unsynchronized; it leaves
            // My Forms at once, and the next sync removes it on both sides.
            Assert.Equal((true, false), (deleted.Deleted, deleted.IsSynchronized));
            Phone.Tap("My Forms");
            Assert.Single(Phone.Rows("MyFormListView"));
            Phone.Back();
            Phone.Tap("Synchronize");
            Phone.Tap("Start Syncing");
            Phone.Answer("OK");
            Assert.DoesNotContain(ServerForms(), f => (int)f["FormID"] == id);
            Assert.Empty(Db.Table<CForm>().Where(f => f.FormID == id).ToList());
        }

        [Fact]
        public void PDF_posts_an_unfinished_form_then_saves_and_opens_its_PDF()
        {
            SignInAndSync();
            SaveDraft("Roof");
            Phone.Tap("PDF");
            var form = Page.SelectedForm;
            // Each report is matched against "file: <path>", and exactly one of them carries a
            // path: the saved PDF.
            string path = Phone.Reports.Select(r => Regex.Match(r, @"file: (.*)").Groups[1].Value).Single(p => p.Length > 0);
            // The PDF is saved under FormPDFs and named by the server FormID, which the draft
            // received when it was posted.
            Assert.EndsWith($"/FormPDFs/{form.FormID}.pdf", path);
            Assert.StartsWith("%PDF", File.ReadAllText(path));
            Assert.Equal("Roof", (string)ServerForms().Single(f => (int)f["FormID"] == form.FormID)["Location"]);
            // The button shows "PDF" again once the call has returned.
            Assert.Equal("PDF", Phone.Find<Button>("PDFButton").Text);
        }

        [Fact]
        public void Copy_last_copies_a_prior_form_of_the_template_as_a_new_draft()
        {
            SignInAndSync();
            Phone.Tap("Forms");
            Phone.Tap("My Forms");
            // Row 0 is the synchronized form, the only one in My Forms after the sync.
            Phone.Select("MyFormListView", "0");
            Phone.Tap("Copy Last");
            // GenericListView lists earlier forms of the template, and row 0 is copied.
            Phone.Select("GenericListView", "0");
            Assert.Equal("The selected form has been copied as a new Draft", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            var copy = Db.Table<CForm>().Single(f => f.FormID == null);
            // The copy becomes the page's form and carries over the source's Form Number, SI-0001.
            Assert.Equal((copy.SQLiteID, "SI-0001"), (Page.SelectedForm.SQLiteID, Phone.Find<Entry>(At("Form Number", "entry")).Text));
            Assert.Equal(CForm.eStatus.DRAFT, copy.Status);
            Assert.Contains("Pending Signature", Phone.Texts()); // signatures are not copied
            Home();
            OpenTemplate(Pour);
            // For Pour the Copy Last toolbar item has empty text.
            Assert.Equal("", Phone.Find<ToolbarItem>("CopyLastButton").Text); // the template allows no copies
        }

        [Fact]
        public void Leaving_with_changes_asks_first_and_an_unsaved_form_is_offered_again_at_start()
        {
            SignInAndSync();
            OpenTemplate(Daily);
            Phone.Type(At("Location on site", "entry"), "Gate 4");
            Phone.Back();
            Assert.StartsWith("Are you sure you want to navigate away from this form", Phone.OpenDialog.Message);
            Phone.Answer("No");
            Phone.Tap(At("Weather", "tap area")); // the form is kept while another page covers it
            // Restart happens while the form is still open, so at start the app finds the unsaved
            // data and offers Resume or Delete.
            Restart();
            Assert.Equal("We found unsaved data on a form you were working on, do you want to Resume the form or Delete the data?", Phone.OpenDialog.Message);
            Phone.Answer("Resume");
            Assert.Equal("Gate 4", Phone.Find<Entry>(At("Location on site", "entry")).Text);
            Phone.Back(); // nothing changed since it was resumed
            Assert.IsType<View.MenuPage>(Phone.TopPage);
            // Leaving with nothing changed clears the unsaved-form record in Settings.
            Assert.Null(Settings.GetUnsavedForm());
        }

        [Fact]
        public void A_signature_needs_a_worker_name_and_is_saved_as_the_fields_JPEG()
        {
            SignInAndSync();
            OpenTemplate(Daily);
            Phone.Tap("Tap to sign...");
            // A single stroke from (20,150) to (300,30).
            Phone.Draw("CanvasGrid", new[] { new Point(20, 150), new Point(300, 30) });
            Phone.Tap("Save");
            // The signature can't be saved without a signatory name.
            Assert.Equal("A name is required.", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            Phone.Tap("Sign as Jane Doe");
            Assert.Equal("Jane Doe", Phone.Find<Entry>("SignatoryNameEntry").Text);
            Phone.Tap("Select from Address Book"); // the stroke stays
            Phone.Type("ContactSearchBar", "Sarah");
            Phone.Select("ContactListView", "0");
            // Picking a contact replaces the name with the contact's display text.
            Assert.Equal("Sarah Lee (Acme Drywall Ltd.)", Phone.Find<Entry>("SignatoryNameEntry").Text);
            Phone.Tap("Save");
            Assert.Contains(Phone.Texts(), t => t.StartsWith("Signed by Sarah Lee (Acme Drywall Ltd.) on "));
            Phone.Tap("Save Draft");
            Phone.Answer("OK");

            var data = Db.Table<CFormData>().Single(d => d.FieldID == 3019 && d.FormID == Page.SelectedForm.SQLiteID);
            // ValueInt holds the contact 701, as for Site contact, and ValueInt2 holds 301.
            Assert.Equal((701, 301), (data.ValueInt, data.ValueInt2));
            var file = Db.Table<CFileAttachment>().Single(f => f.RecordID == data.SQLiteID);
            Assert.Equal("Signature.jpeg", file.OriginalFilename);
            using var bitmap = SKBitmap.Decode(file.GetCachedFilePath());
            // The line from (20,150) to (300,30) passes x=160 at y=150−120·140/280=90, so that
            // pixel is dark, while (300,280) lies off the stroke and stays light.
            Assert.True(bitmap.GetPixel(160, 90).Red < 100 && bitmap.GetPixel(300, 280).Red > 200, "the stroke is in the JPEG");
        }

        [Fact]
        public void Attachments_open_download_annotate_add_drawings_delete_and_stop_at_five()
        {
            SignInAndSync();
            OpenTemplate(Daily);
            Phone.HandPhoto(Photo());
            Phone.Tap("Take Photo");
            // Edit on attachment 1 opens the drawing canvas over the photo, with a red brush of
            // size 10.
            Phone.Tap("Attachment1EditButton");
            Phone.Pick("BrushColorPicker", "Red");
            Phone.Pick("BrushSizePicker", "10");
            Phone.Draw("CanvasGrid", new[] { new Point(0, 0), new Point(300, 300) });
            Assert.Empty(Phone.Crashes);
            Phone.Tap("Save");
            var photo = Field("Photos and attachments").FieldValue.AttachmentFiles[0];
            using (var bitmap = SKBitmap.Decode(photo.GetCachedFilePath()))
                Assert.True(bitmap.GetPixel(20, 20).Red > 200 && bitmap.GetPixel(20, 20).Blue < 80 && bitmap.GetPixel(60, 20).Blue > 200, "red stroke on the blue photo");
            // Draw adds a new attachment named Drawing.png.
            Phone.Tap("Draw");
            Phone.Draw("CanvasGrid", new[] { new Point(5, 5), new Point(90, 90) });
            Phone.Tap("Save");
            Assert.Contains("Drawing.png", Phone.Texts());
            Phone.Tap("Attachment1OpenButton");
            Assert.Contains(Phone.Reports, r => r.EndsWith(photo.GetCachedFilePath()));
            // Deleting attachment 1 removes the photo and leaves only Drawing.png.
            Phone.Tap("Attachment1DeleteButton");
            Assert.Equal(new[] { "Drawing.png" }, Field("Photos and attachments").FieldValue.AttachmentFiles.Select(f => f.FileName));
            // One attachment plus four successful taps makes five, so the fifth tap is refused
            // with the limit dialog.
            for (int i = 0; i < 5; i++) Phone.Tap("Attach Media");
            Assert.Equal("Cannot exceed 5 attachments per field at this time.", Phone.OpenDialog.Message);
            Phone.Answer("OK");
            // Back asks before leaving the changed form, and Yes leaves without saving.
            Phone.Back();
            Phone.Answer("Yes");
            Phone.Tap("My Forms");
            Phone.Select("MyFormListView", "0"); // the synced form: its file is downloaded when opened
            var stair = Field("Photos and attachments").FieldValue.AttachmentFiles.Single();
            // The file isn't in storage until its name is tapped; the tap downloads it and then
            // opens the cached path.
            Assert.False(stair.DoesFileExistInStorage());
            Phone.Tap("east-stair.jpg");
            Assert.True(stair.DoesFileExistInStorage());
            Assert.Contains(Phone.Reports, r => r.EndsWith(stair.GetCachedFilePath()));
        }

        [Fact]
        public void My_Forms_searches_sorts_filters_by_status_and_reopens_a_form()
        {
            SignInAndSync();
            SaveDraft("Roof");
            Phone.Back();
            Phone.Tap("My Forms");
            // My Forms now holds the synchronized form and the new draft.
            Assert.Equal(2, Phone.Rows("MyFormListView").Count);
            Phone.Type("MyFormSearchBar", "roof");
            Assert.Contains("Loc: Roof", Device.Phone.RowTexts(Phone.Rows("MyFormListView").Single()));
            Phone.Type("MyFormSearchBar", "");
            Phone.Tap("SortIcon");
            Phone.Pick("SortByPicker", "Doc Number");
            Phone.Pick("SortOrderPicker", "Descending");
            Phone.Tap("Filter By Status");
            // Only Pending Approval is switched on, and after Save the filter shows that count as
            // its summary.
            Phone.Toggle(At("Pending Approval", "Switch"));
            Phone.Tap("Save");
            Assert.Contains("1 Items Selected", Phone.Texts());
            Phone.Tap("Apply");
            // Only SI-0001 remains, so the synchronized form is Pending Approval and the draft is
            // filtered out.
            Assert.Contains("Form #: SI-0001    Job: 24-1001", Device.Phone.RowTexts(Phone.Rows("MyFormListView").Single()));
            Assert.Equal(Color.Orange, Phone.Find<Label>("SortIcon").TextColor);
            Phone.Select("MyFormListView", "0");
            Assert.Equal("SI-0001", Phone.Find<Entry>(At("Form Number", "entry")).Text);
        }

        // ================= rules the jobs rest on =================

        [Fact]
        public void The_mandatory_check_follows_each_field_types_rule()
        {
            // Builds a bare field with ID 1 and the given type, subtype and mandatory flag, gives
            // it an empty attachment list, lets set fill its value, runs CheckIfMandatoryFilled
            // and returns IsNotFilled.
            bool Unfilled(CFormField.eFieldType type, CFormField.eFieldSubType sub, Action<CFormData> set = null, bool mandatory = true)
            {
                var field = new CFormField { FieldID = 1, FieldType = type, FieldSubType = sub, Mandatory = mandatory };
                field.FieldValue.AttachmentFiles = new List<CFileAttachment>();
                set?.Invoke(field.FieldValue);
                field.CheckIfMandatoryFilled();
                return field.IsNotFilled;
            }
            var none = CFormField.eFieldSubType.NONE;
            var option = new CFormFieldDropDownOption { Text = "x" };
            // A mandatory toggle with no choice is unfilled, and the same empty toggle passes when
            // it isn't mandatory.
            Assert.True(Unfilled(CFormField.eFieldType.TOGGLE_3, CFormField.eFieldSubType.TOGGLE_3_HIGH_MEDIUM_LOW));
            Assert.False(Unfilled(CFormField.eFieldType.TOGGLE_3, CFormField.eFieldSubType.TOGGLE_3_HIGH_MEDIUM_LOW, mandatory: false));
            Assert.True(Unfilled(CFormField.eFieldType.DROP_DOWN, CFormField.eFieldSubType.DROP_DOWN_CUSTOM));
            // An external option with no typed name fails and passes once ValueText is set; for
            // equipment, ValueInt -1 on its own still fails.
            Assert.True(Unfilled(CFormField.eFieldType.DROP_DOWN, CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL, d => { d.SelectedDropDownOption = option; d.ValueVarChar = "EXTERNAL"; }));
            Assert.False(Unfilled(CFormField.eFieldType.DROP_DOWN, CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL, d => { d.SelectedDropDownOption = option; d.ValueVarChar = "EXTERNAL"; d.ValueText = "Bob"; }));
            Assert.True(Unfilled(CFormField.eFieldType.DROP_DOWN, CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL, d => { d.SelectedDropDownOption = option; d.ValueInt = -1; }));
            Assert.True(Unfilled(CFormField.eFieldType.DATE, none));
            // Text made only of a space counts as empty.
            Assert.True(Unfilled(CFormField.eFieldType.TEXTBOX, none, d => d.ValueVarChar = " "));
            Assert.True(Unfilled(CFormField.eFieldType.TEXTAREA, none));
            // Action items and hazard assessments aren't judged by Mandatory: partly filled ones
            // fail even when optional, while an empty mandatory hazard passes.
            Assert.True(Unfilled(CFormField.eFieldType.ACTION_ITEM, none, d => d.ValueText = "Fix", mandatory: false));
            Assert.False(Unfilled(CFormField.eFieldType.ACTION_ITEM, none, d => { d.ValueText = "Fix"; d.SelectedDropDownOption = option; }, mandatory: false));
            Assert.True(Unfilled(CFormField.eFieldType.HAZARD_ASSESSMENT, none, d => { d.ValueText = "Trench"; d.ValueInt = 1; }, mandatory: false));
            Assert.False(Unfilled(CFormField.eFieldType.HAZARD_ASSESSMENT, none));
            Assert.True(Unfilled(CFormField.eFieldType.ATTACHMENT, none));
            // A mandatory signature on submit fails until it is skipped, a job PM signature passes
            // while empty, and a selection signature fails even when optional.
            Assert.True(Unfilled(CFormField.eFieldType.SIGNATURE, CFormField.eFieldSubType.SIGNATURE_ON_SUBMIT_CLIENT));
            Assert.False(Unfilled(CFormField.eFieldType.SIGNATURE, CFormField.eFieldSubType.SIGNATURE_ON_SUBMIT_CLIENT, d => d.SignatureStatus = CFormData.eSignatureStatus.SKIPPED));
            Assert.False(Unfilled(CFormField.eFieldType.SIGNATURE, CFormField.eFieldSubType.SIGNATURE_JOB_PM));
            Assert.True(Unfilled(CFormField.eFieldType.SIGNATURE, CFormField.eFieldSubType.SIGNATURE_SELECTION, mandatory: false));
        }

        [Fact]
        public void A_reopened_form_keeps_the_contact_of_an_employee_field_with_external_option_when_saved_again()
        {
            SignInAndSync();
            OpenTemplate(Daily);
            PickContact("Crew lead", "Chen", "Mark Chen");
            Phone.Tap("Save Draft");
            Phone.Answer("OK");
            Phone.Back();
            Phone.Tap("My Forms");
            Phone.Select("MyFormListView", "Draft");
            Phone.Tap("Save Draft");
            Phone.Answer("OK");
            var data = Db.Table<CFormData>().Single(d => d.FieldID == 3028);
            // Saving the reopened draft again must keep ValueInt 706 and the code E1002 that was
            // stored for Mark Chen.
            Assert.Equal((706, "E1002"), (data.ValueInt, data.ValueVarChar));
        }

        [Fact]
        public void Deleting_a_synced_form_from_storage_deletes_its_own_values_only()
        {
            SignInAndSync(); // form 5001, its values keyed by the server FormID
            SaveDraft("Kept");
            var synced = CForm.GetFromStorage(new CFormSearchCriteria { FormID = 5001 }).Single();

            // The reports are joined into the failure message, so a false result shows what was
            // logged.
            Assert.True(synced.DeleteFromStorage(), string.Join("\n", Phone.Reports));

            Assert.Empty(Db.Table<CFormData>().Where(d => d.FormID == 5001).ToList());
            // Only the Kept draft's form row is left, and its value survives while all of 5001's
            // values are gone.
            Assert.Single(Db.Table<CForm>().ToList());
            Assert.Contains(Db.Table<CFormData>().ToList(), d => d.ValueVarChar == "Kept");
        }

        // ================= helpers =================

        static SQLite.SQLiteConnection Db => CSQLite.GetSQLiteConnectionObject();

        /// <summary>
        /// This cast holds only while a FormPage is on top of the stack.
        /// </summary>
        FormPage Page => (FormPage)Phone.TopPage;

        void OpenTemplate(string name)
        {
            // Forms is tapped only when the template list isn't already showing, so this works
            // from the menu and from the list after Back.
            if (!(Phone.TopPage is FormTemplateListPage)) Phone.Tap("Forms");
            Phone.Select("FormTemplateListView", name);
            Assert.IsType<FormPage>(Phone.TopPage);
        }

        // A new Daily Site Safety Inspection saved as a draft with its location.
        void SaveDraft(string location)
        {
            OpenTemplate(Daily);
            Phone.Type(At("Location on site", "entry"), location);
            Phone.Tap("Save Draft");
            Phone.Answer("OK");
        }

        void PickContact(string field, string search, string row)
        {
            Phone.Tap(At(field, "tap area"));
            Phone.Type("ContactSearchBar", search);
            // On a failed select, the printed screen becomes the exception message and wraps the
            // original exception.
            try { Phone.Select("ContactListView", row); } catch (Exception e) { throw new Exception(Phone.Screen(), e); }
            Assert.IsType<FormPage>(Phone.TopPage);
        }

        /// <summary>
        /// Returns the first text of each row, which for templates is the template name.
        /// </summary>
        IReadOnlyList<string> Rows(string list) => Phone.Rows(list).Select(r => Device.Phone.RowTexts(r)[0]).ToList();

        /// <summary>
        /// Searches every section; a missing name or a name used twice throws.
        /// </summary>
        CFormField Field(string name) => Page.SelectedFormTemplate.Sections.SelectMany(s => s.FormFields).Single(f => f.FieldName == name);

        // The view the field's template made, and its comments icon.
        VisualElement TemplateOf(string name) => Phone.Visible<VisualElement>().First(v => v.BindingContext == Field(name) && v.Parent?.BindingContext != Field(name));
        /// <summary>
        /// Takes the first visible label that is bound to the field and has the icon's text.
        /// </summary>
        Label IconOf(string name) => Phone.Visible<Label>().First(l => l.BindingContext == Field(name) && l.Text == "\uF075");

        // "#N" of the element the screen prints with the last text, at or after the lines with the texts before it.
        string At(params string[] path)
        {
            var lines = Phone.Screen().Split('\n');
            int i = 0;
            foreach (string text in path)
                while (!lines[i].Contains(text)) if (++i == lines.Length) throw new InvalidOperationException("not on the screen: " + string.Join(" > ", path));
            string before = lines[i].Substring(0, lines[i].IndexOf(path[^1]));
            return "#" + Regex.Matches(before, @"\[(\d+)\]").Last().Groups[1].Value;
        }

        // Back to the menu, leaving forms without saving.
        void Home()
        {
            // Any dialog after a Back is answered Yes, which leaves a changed form without saving
            // it.
            while (!(Phone.TopPage is View.MenuPage))
            {
                Phone.Back();
                if (Phone.OpenDialog != null) Phone.Answer("Yes");
            }
        }

        // A 640x480 blue photo, as the camera returns it.
        string Photo()
        {
            // Each call rewrites photo.jpg in the data directory as a JPEG at quality 90.
            string path = Path.Combine(DataDirectory, "photo.jpg");
            using var bitmap = new SKBitmap(640, 480);
            bitmap.Erase(SKColors.Blue);
            File.WriteAllBytes(path, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            return path;
        }

        // The signed-in user's forms on the server (Forms/GetMyForms with the phone's token).
        JArray ServerForms()
        {
            // Uses the access token from the first entry of the phone's token cache file.
            string token = (string)JArray.Parse(File.ReadAllText(Path.Combine(DataDirectory, "adal_token_cache.json")))[0]["accessToken"];
            var request = new HttpRequestMessage(HttpMethod.Get, ApiUrl + "Forms/GetMyForms");
            request.Headers.Add("Authorization", "Bearer " + token);
            request.Headers.Add("CompanyID", "0");
            using var http = new HttpClient();
            // Send is synchronous, and the body is parsed as a JSON array of forms.
            return JArray.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
        }
    }
}
