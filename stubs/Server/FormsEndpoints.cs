// Stand-in for the company's web API: dynamic forms — templates, filled-in forms (with their values
// and attached files), the user's own forms, search, and the form as a PDF.
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public static class FormsEndpoints
{
    const int FormFieldValueFiles = 34; // CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE
    static readonly string[] FormFields =
    {
        "Job", "TemplateID", "Location", "FormDate", "Status", "RejectionComments", "Deleted", "LastModifiedDate",
        "LastModifiedBy", "SubmittedDate", "SubmittedBy", "FormNumber", "Score", "EquipmentID",
    };
    static readonly string[] DataFields =
    {
        "FieldID", "Deleted", "ValueInt", "ValueInt2", "ValueVarChar", "ValueText", "ValueText2", "ValueDate",
        "Comments", "SignatureStatus", "SignatureType",
    };

    public static void Map(Routes routes)
    {
        // CFormTemplate.GetFromAPI: plain list; media fields carry their files (RecordType 34, RecordID = FieldID).
        routes.Get("/Forms/GetPopulatedFormTemplates", r => J.Plain(r.Items("FormTemplates").Select(t =>
        {
            var view = (JObject)t.DeepClone();
            foreach (var field in J.Items(view, "Fields"))
                field["Files"] = new JArray(Files(r, J.Int(field, "FieldID")));
            return view;
        })));

        // CForm.GetMyFormsFromAPI: the forms the user created (plain list).
        routes.Get("/Forms/GetMyForms", r => J.Plain(r.Items("Forms")
            .Where(f => !J.Bool(f, "Deleted") && J.Str(f, "CreatedBy") == r.User.Username).Select(f => View(r, f))));

        // CForm.GetFormsFromAPI: GetForms?SearchCriteria={CFormSearchCriteria} (plain list).
        routes.Get("/Forms/GetForms", r =>
        {
            var c = r.QueryJson("SearchCriteria");
            var ids = J.Ints(c, "FormIDs");
            var statuses = J.Ints(c, "StatusList");
            string job = J.Str(c, "Job");
            int category = J.Int(c, "TemplateCategoryID");
            bool ownOnly = c["OwnedByUserOnly"] == null || J.Bool(c, "OwnedByUserOnly"); // the app's default is true
            return J.Plain(r.Items("Forms").Where(f =>
                    !J.Bool(f, "Deleted")
                    && (J.Int(c, "FormID") == 0 || J.Int(f, "FormID") == J.Int(c, "FormID"))
                    && (ids.Count == 0 || ids.Contains(J.Int(f, "FormID")))
                    && (J.Int(c, "TemplateID") == 0 || J.Int(f, "TemplateID") == J.Int(c, "TemplateID"))
                    && (category == 0 || J.Int(Template(r, J.Int(f, "TemplateID")), "CategoryID") == category)
                    && (J.IsShowAll(job) || J.Str(f, "Job") == job)
                    && (statuses.Count == 0 || statuses.Contains(J.Int(f, "Status")))
                    && (!ownOnly || J.Str(f, "CreatedBy") == r.User.Username))
                .Select(f => View(r, f)));
        });

        // CForm.UploadToApi: the whole form; answers the form's id as a plain JSON number.
        routes.Post("/Forms/SynchronizeForm", r => J.Plain(Synchronize(r, r.BodyObject)));

        // FormPage.DownloadOpenPDF: GetFormPDF?FormID= answers the PDF bytes.
        routes.Get("/Forms/GetFormPDF", r =>
        {
            int id = int.TryParse(r.Query("FormID"), out int i) ? i : 0;
            var form = r.Items("Forms").FirstOrDefault(f => J.Int(f, "FormID") == id && !J.Bool(f, "Deleted"))
                       ?? throw new ApiError(404, $"Form {id} not found");
            return Results.Bytes(RenderPdf(r, form), "application/pdf", $"Form-{id}.pdf");
        });
    }

    static JObject Template(Req r, int id) => r.Items("FormTemplates").FirstOrDefault(t => J.Int(t, "TemplateID") == id);

    static IEnumerable<JObject> Files(Req r, int recordId) => r.Items("Files")
        .Where(f => J.Int(f, "RecordType") == FormFieldValueFiles && J.Int(f, "RecordID") == recordId && !J.Bool(f, "Deleted"))
        .Select(f => r.Store.Files.View(f, r.BaseUrl));

    /// <summary>A stored form as the app reads it: Data and each value's AttachmentFiles always present.</summary>
    static JObject View(Req r, JObject form)
    {
        var view = J.Copy(form, new JObject { ["FormID"] = form["FormID"] }, FormFields);
        view["IsSynchronized"] = true;
        view["IsOwnedByUser"] = J.Str(form, "CreatedBy") == r.User.Username;
        view["Data"] = new JArray(J.Items(form, "Data").Select(d =>
        {
            var data = (JObject)d.DeepClone();
            data["FormID"] = form["FormID"];
            data["AttachmentFiles"] = new JArray(Files(r, J.Int(d, "DataID")));
            return data;
        }));
        return view;
    }

    static int Synchronize(Req r, JObject body)
    {
        if (Template(r, J.Int(body, "TemplateID")) == null)
            throw new ApiError(400, $"Unknown form template {J.Int(body, "TemplateID")}");
        var forms = r.Items("Forms").ToList();
        int formId = J.Int(body, "FormID");
        var form = forms.FirstOrDefault(f => formId > 0 && J.Int(f, "FormID") == formId);
        if (formId > 0 && form == null) throw new ApiError(404, $"Form {formId} not found");
        if (form == null)
        {
            form = new JObject { ["FormID"] = J.NextId(forms, "FormID"), ["CreatedBy"] = r.User.Username, ["Data"] = new JArray() };
            r.Col("Forms").Add(form);
        }
        J.Copy(body, form, FormFields);
        if (J.Int(form, "Status") >= 10 && J.Str(form, "SubmittedBy").Length == 0) form["SubmittedBy"] = r.User.Username;

        var allData = r.Items("Forms").SelectMany(f => J.Items(f, "Data")).ToList();
        foreach (var posted in (body["Data"] as JArray ?? new JArray()).OfType<JObject>())
        {
            int dataId = J.Int(posted, "DataID");
            var data = J.Items(form, "Data").FirstOrDefault(d => dataId > 0 ? J.Int(d, "DataID") == dataId
                                                                             : J.Int(d, "FieldID") == J.Int(posted, "FieldID"));
            if (data == null)
            {
                data = new JObject { ["DataID"] = J.NextId(allData, "DataID", 100000) };
                J.Arr(form, "Data").Add(data);
                allData.Add(data);
            }
            J.Copy(posted, data, DataFields);
            if (posted["AttachmentFiles"] is JArray files) SaveFiles(r, form, J.Int(data, "DataID"), files);
        }
        return J.Int(form, "FormID");
    }

    /// <summary>A value's files: new ones carry Base64Data (stored under their S3GUID), known ones keep their
    /// FileID, and stored ones no longer listed are deleted.</summary>
    static void SaveFiles(Req r, JObject form, int dataId, JArray posted)
    {
        var kept = new List<int>();
        foreach (var file in posted.OfType<JObject>())
        {
            string base64 = J.Str(file, "Base64Data");
            if (J.Int(file, "FileID") > 0 && base64.Length == 0) { kept.Add(J.Int(file, "FileID")); continue; }
            byte[] bytes = FileStore.Decode(base64, plain: true);
            if (bytes == null) continue; // a file the phone no longer has: nothing to keep
            var record = DocumentEndpoints.AddFile(r, bytes, FormFieldValueFiles, dataId, 1, J.Str(form, "Job"),
                J.Str(file, "OriginalFilename"), J.Str(file, "MimeType"), wantedGuid: J.Str(file, "S3GUID"));
            record["Description"] = J.Str(file, "Description");
            kept.Add(J.Int(record, "FileID"));
        }
        foreach (var old in r.Items("Files").Where(f => J.Int(f, "RecordType") == FormFieldValueFiles
                     && J.Int(f, "RecordID") == dataId && !kept.Contains(J.Int(f, "FileID"))))
            old["Deleted"] = true;
    }

    static readonly Dictionary<int, string[]> ToggleLabels = new()
    {
        [211] = new[] { "Accepted", "Rejected" }, [212] = new[] { "Yes", "No" },
        [213] = new[] { "Complete", "Incomplete" }, [214] = new[] { "Right", "Left" },
        [221] = new[] { "N/A", "Safe", "Not Safe" }, [222] = new[] { "High", "Medium", "Low" },
        [223] = new[] { "N/A", "Yes", "No" }, [231] = new[] { "N/A", "Safe", "Warning", "Not Safe" },
    };

    static byte[] RenderPdf(Req r, JObject form)
    {
        var template = Template(r, J.Int(form, "TemplateID")) ?? new JObject();
        string[] statuses = { "0:Draft", "8:Pending Signatures", "10:Pending Approval", "15:Rejected", "20:Approved", "50:Complete" };
        string status = statuses.Select(s => s.Split(':')).FirstOrDefault(s => s[0] == J.Int(form, "Status").ToString())?[1] ?? "";
        var lines = new List<string>
        {
            $"Form #: {J.Str(form, "FormNumber")}    Form ID: {J.Int(form, "FormID")}",
            $"Job: {J.Str(form, "Job")}    Location: {J.Str(form, "Location")}",
            $"Status: {status}    Last modified: {J.Str(form, "LastModifiedDate")} by {J.Str(form, "LastModifiedBy")}",
        };
        if (J.Str(form, "SubmittedDate").Length > 0) lines.Add($"Submitted: {J.Str(form, "SubmittedDate")} by {J.Str(form, "SubmittedBy")}");
        var fields = J.Items(template, "Fields").ToList();
        foreach (var section in J.Items(template, "Sections").OrderBy(s => J.Int(s, "DisplayOrder")))
        {
            lines.Add("");
            lines.Add($"== {J.Str(section, "Title")} ==");
            foreach (var field in fields.Where(f => J.Int(f, "SectionID") == J.Int(section, "SectionID"))
                         .OrderBy(f => J.Int(f, "ColumnNumber")).ThenBy(f => J.Int(f, "DisplayOrder")))
            {
                var data = J.Items(form, "Data").FirstOrDefault(d => J.Int(d, "FieldID") == J.Int(field, "FieldID"));
                int type = J.Int(field, "FieldType");
                lines.Add(type is 1 or 3 ? J.Str(field, "FieldName") : $"{J.Str(field, "FieldName")}: {Value(r, field, data)}");
            }
        }
        return Pdf.Render($"{J.Str(template, "TemplateName")} — {J.Str(form, "Job")}", lines);
    }

    static string Value(Req r, JObject field, JObject data)
    {
        if (data == null) return "";
        string Date() => J.Str(data, "ValueDate").Length >= 10 ? J.Str(data, "ValueDate")[..10] : "";
        int value = J.Int(data, "ValueInt");
        switch (J.Int(field, "FieldType"))
        {
            case 4: return value != 0 ? "Yes" : "No";
            case 6: return Date();
            case 21 or 22 or 23:
                return ToggleLabels.TryGetValue(J.Int(field, "FieldSubType"), out var labels) && value >= 1 && value <= labels.Length
                    ? labels[value - 1] : value == 0 ? "" : value.ToString();
            case 10: return $"{J.Str(data, "ValueText")} / control: {J.Str(data, "ValueText2")} / risk {J.Int(data, "ValueInt")} -> {J.Int(data, "ValueInt2")}";
            case 31: return string.Join(", ", Files(r, J.Int(data, "DataID")).Select(f => J.Str(f, "OriginalFilename")));
            case 81:
                int signature = J.Int(data, "SignatureStatus");
                if (signature == 5) return "Sign later";
                if (signature == 90) return "Skipped";
                string who = J.Str(data, "ValueText") is { Length: > 0 } t ? t : J.Str(data, "ValueVarChar");
                return Date().Length > 0 ? $"Signed by {who} on {Date()}" : who;
            default:
                return new[] { J.Str(data, "ValueText"), J.Str(data, "ValueVarChar"), value != 0 ? value.ToString() : "" }
                    .FirstOrDefault(s => s.Length > 0) ?? "";
        }
    }
}
