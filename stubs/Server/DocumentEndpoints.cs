// Stand-in for the company's web API: RFIs (with their PDF), submittals, site instructions,
// specifications, drawings, file attachments and record relations.
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public static class DocumentEndpoints
{
    const int RfiRelation = 7, DrawingRelation = 10, SpecRelation = 12; // CRecordRelation.eRecordType
    const int RfiPdfCache = 60, NotSet = 99;                            // CFileAttachment.eRecordType / eDocumentType
    static readonly string[] RfiFields =
    {
        "Job", "SplitNumber", "Type", "Status", "Deleted", "PreConstruction", "ScheduleImpact", "CostImpact", "Subject",
        "DateInit", "DueDate", "Urgency", "Question", "Drawing", "ReceivedDate", "BIMModelUpdated", "ReceivedNumber",
        "ReturnedDate", "AssignedToContactID", "AssignedToContactName", "AssignedToJobTitle", "AssignedToCompanyID",
        "AssignedToCompanyName", "AssignedToCompanyAddress1", "AssignedToCompanyAddress2", "AssignedToCompanyCity",
        "AssignedToCompanyProvince", "AssignedToCompanyPostalCode", "AssignedToContactPhoneNumber",
        "AssignedToContactFaxNumber", "AssignedToContactEmail", "ReceivedFromContactID", "ReceivedFromContactName",
        "ReceivedFromJobTitle", "ReceivedFromCompanyID", "ReceivedFromCompanyName", "Remark",
    };
    static readonly string[] RelationFields = { "Deleted", "ParentRecordID", "ParentRecordType", "ChildRecordID", "ChildRecordType", "Job" };

    public static void Map(Routes routes)
    {
        // Lists by job (plain JSON): CRFI, CSubmittalRevision, CSiteInstruction, CSpecSection, CDrawingRevision.
        routes.Get("/RFI/GetRFIs", r => J.Plain(ByJob(r, "RFIs").Select(rfi => RfiView(r, rfi))));
        routes.Get("/Submittals/GetSubmittals", r => J.Plain(ByJob(r, "Submittals")));
        routes.Get("/SiteInstructions/GetSiteInstructions", r => J.Plain(ByJob(r, "SiteInstructions").Select(s =>
        {
            var view = (JObject)s.DeepClone();
            view["Discipline"] = Find(r, "DrawingDisciplines", "DisciplineID", J.Int(s, "DisciplineID"));
            return view;
        })));
        routes.Get("/Specifications/GetSpecifications", r => J.Plain(ByJob(r, "SpecSections")));
        routes.Get("/Drawings/GetDrawings", r => J.Plain(ByJob(r, "DrawingRevisions").Select(d => RevisionView(r, d))));

        // CRFI.UploadToAPI: the whole RFI; answers the saved RFI (plain), as GetRFIs shows it.
        routes.Post("/RFI/SaveRFI", r => J.Plain(RfiView(r, SaveRfi(r, r.BodyObject))));

        // CFileAttachment.GetFromAPI: GetFileAttachments?SearchCriteria={CFileAttachmentSearchCriteria} (wrapped).
        routes.Get("/FileAttachments/GetFileAttachments", r =>
        {
            var c = r.QueryJson("SearchCriteria");
            int recordType = c["RecordType"] == null ? NotSet : J.Int(c, "RecordType");
            int documentType = c["DocumentType"] == null ? NotSet : J.Int(c, "DocumentType");
            var recordIds = J.Ints(c, "RecordIDs");
            bool currentOnly = c["IncludeCurrentVersionOnly"] == null || J.Bool(c, "IncludeCurrentVersionOnly");
            return J.Wrapped(r.Items("Files").Where(f =>
                    !J.Bool(f, "Deleted")
                    && (J.Int(c, "FileID") == 0 || J.Int(f, "FileID") == J.Int(c, "FileID"))
                    && (J.Str(c, "S3GUID").Length == 0 || J.Str(f, "S3GUID") == J.Str(c, "S3GUID"))
                    && (recordType is 0 or NotSet || J.Int(f, "RecordType") == recordType)
                    && (J.Int(c, "RecordID") == 0 || J.Int(f, "RecordID") == J.Int(c, "RecordID"))
                    && (recordIds.Count == 0 || recordIds.Contains(J.Int(f, "RecordID")))
                    && (documentType is 0 or NotSet || J.Int(f, "DocumentType") == documentType)
                    && (J.IsShowAll(J.Str(c, "Job")) || J.Str(f, "Job") == J.Str(c, "Job"))
                    && (!currentOnly || f["IsCurrentVersion"] == null || J.Bool(f, "IsCurrentVersion")))
                .Select(f => r.Store.Files.View(f, r.BaseUrl)));
        });

        // CFileAttachment.SaveFileAttachmentsToApi: new files carry their bytes in S3GUID (data URI or ",base64");
        // known files (FileID) are updated, e.g. Deleted.
        routes.Post("/FileAttachments/SaveFileAttachments", r =>
        {
            var saved = new JArray();
            foreach (var posted in r.BodyArray.OfType<JObject>())
            {
                byte[] bytes = FileStore.Decode(J.Str(posted, "S3GUID"));
                var file = J.Int(posted, "FileID") > 0 ? Find(r, "Files", "FileID", J.Int(posted, "FileID")) : null;
                if (file != null)
                {
                    J.Copy(posted, file, "Deleted", "Description", "DocumentType", "DisplayOrder");
                    if (bytes != null)
                    {
                        file["S3GUID"] = r.Store.Files.Put(bytes, J.Str(file, "MimeType"));
                        r.Store.Files.Describe(file, bytes, J.Str(file, "MimeType"));
                    }
                }
                else if (!J.Bool(posted, "Deleted"))
                {
                    file = AddFile(r, bytes ?? throw new ApiError(400, $"File '{J.Str(posted, "OriginalFilename")}' has no data"),
                        J.Int(posted, "RecordType"), J.Int(posted, "RecordID"), J.Int(posted, "DocumentType"),
                        J.Str(posted, "Job"), J.Str(posted, "OriginalFilename"), J.Str(posted, "MimeType"));
                    J.Copy(posted, file, "Description", "DisplayOrder");
                }
                if (file != null) saved.Add(r.Store.Files.View(file, r.BaseUrl));
            }
            return J.Plain(saved);
        });

        // CRecordRelation.GetFromAPI: GetRecordRelations?SearchCriteria={CRecordRelationSearchCriteria} (plain).
        routes.Get("/RecordRelations/GetRecordRelations", r =>
        {
            var c = r.QueryJson("SearchCriteria");
            bool In(string list, int value) => J.Ints(c, list) is var l && (l.Count == 0 || l.Contains(value));
            bool Is(string name, int value) => J.Int(c, name) == 0 || J.Int(c, name) == value;
            return J.Plain(r.Items("RecordRelations").Where(x =>
            {
                int parent = J.Int(x, "ParentRecordID"), child = J.Int(x, "ChildRecordID");
                int parentType = J.Int(x, "ParentRecordType"), childType = J.Int(x, "ChildRecordType");
                bool record = J.Int(c, "RecordID") == 0
                    || (parent == J.Int(c, "RecordID") && Is("RecordType", parentType))
                    || (child == J.Int(c, "RecordID") && Is("RecordType", childType));
                return !J.Bool(x, "Deleted") && record && Is("ID", J.Int(x, "ID"))
                    && Is("ParentRecordID", parent) && Is("ParentRecordType", parentType)
                    && Is("ChildRecordID", child) && Is("ChildRecordType", childType)
                    && (J.IsShowAll(J.Str(c, "JobNumber")) || J.Str(x, "Job") == J.Str(c, "JobNumber"))
                    && (J.Ints(c, "RecordIDList").Count == 0 || In("RecordIDList", parent) || In("RecordIDList", child))
                    && In("ParentRecordIDList", parent) && In("ParentRecordTypeList", parentType)
                    && In("ChildRecordIDList", child) && In("ChildRecordTypeList", childType);
            }));
        });

        // CRecordRelation.SaveRecordRelationsToApi: new links (ID 0) are added once, known ones updated (e.g. Deleted).
        routes.Post("/RecordRelations/SaveRecordRelations", r =>
        {
            var saved = new JArray();
            foreach (var posted in r.BodyArray.OfType<JObject>())
            {
                var relation = J.Int(posted, "ID") > 0 ? Find(r, "RecordRelations", "ID", J.Int(posted, "ID"))
                    : r.Items("RecordRelations").FirstOrDefault(x => !J.Bool(x, "Deleted")
                        && RelationFields.Skip(1).Take(4).All(f => J.Int(x, f) == J.Int(posted, f)));
                if (relation == null)
                {
                    if (J.Bool(posted, "Deleted")) continue;
                    relation = new JObject { ["ID"] = J.NextId(r.Items("RecordRelations"), "ID") };
                    r.Col("RecordRelations").Add(relation);
                }
                J.Copy(posted, relation, RelationFields);
                saved.Add(relation.DeepClone());
            }
            return J.Plain(saved);
        });
    }

    static IEnumerable<JObject> ByJob(Req r, string collection)
    {
        string job = r.Query("Job");
        return r.Items(collection).Where(x => J.Str(x, "Job") == job && !J.Bool(x, "Deleted"));
    }

    static JObject Find(Req r, string collection, string idField, int id) =>
        r.Items(collection).FirstOrDefault(x => J.Int(x, idField) == id);

    /// <summary>Adds a stored file's attachment record to the company's files.</summary>
    public static JObject AddFile(Req r, byte[] bytes, int recordType, int recordId, int documentType, string job,
                                  string fileName, string mime = "", string wantedGuid = "", string createdDate = null)
    {
        if (string.IsNullOrWhiteSpace(fileName)) fileName = Guid.NewGuid() + ".jpeg";
        if (string.IsNullOrWhiteSpace(mime)) mime = FileStore.MimeOf(fileName);
        var file = new JObject
        {
            ["FileID"] = J.NextId(r.Items("Files"), "FileID"), ["RecordType"] = recordType, ["RecordID"] = recordId,
            ["DocumentType"] = documentType == 0 ? 1 : documentType, ["Job"] = job ?? "", ["OriginalFilename"] = fileName,
            ["MimeType"] = mime, ["S3GUID"] = r.Store.Files.Put(bytes, mime, wantedGuid), ["Description"] = "",
            ["CreatedByUsername"] = r.User.Username, ["CreatedByFullname"] = r.User.FullName,
            ["CreatedDate"] = createdDate ?? J.Now(), ["Version"] = 1, ["IsCurrentVersion"] = true, ["Deleted"] = false,
        };
        r.Store.Files.Describe(file, bytes, mime);
        r.Col("Files").Add(file);
        return file;
    }

    /// <summary>A drawing revision with its drawing, discipline and set.</summary>
    static JObject RevisionView(Req r, JObject revision)
    {
        var view = (JObject)revision.DeepClone();
        var drawing = Find(r, "Drawings", "DrawingID", J.Int(revision, "DrawingID")) ?? new JObject();
        view["Drawing"] = drawing.DeepClone();
        view["Discipline"] = Find(r, "DrawingDisciplines", "DisciplineID", J.Int(drawing, "DisciplineID"))?.DeepClone() ?? new JObject();
        view["Set"] = Find(r, "DrawingSets", "SetID", J.Int(drawing, "SetID"))?.DeepClone() ?? new JObject();
        return view;
    }

    /// <summary>An RFI with its answers, its links (record relations) and the linked drawings and spec sections.</summary>
    static JObject RfiView(Req r, JObject rfi)
    {
        var view = (JObject)rfi.DeepClone();
        var relations = r.Items("RecordRelations").Where(x => !J.Bool(x, "Deleted") && J.Int(x, "ParentRecordType") == RfiRelation
                                                             && J.Int(x, "ParentRecordID") == J.Int(rfi, "RFIID")).ToList();
        foreach (var answer in J.Items(view, "Answers")) answer["RFIID"] = rfi["RFIID"];
        view["RecordRelations"] = new JArray(relations.Select(x => x.DeepClone()));
        view["RelatedDrawings"] = new JArray(relations.Where(x => J.Int(x, "ChildRecordType") == DrawingRelation)
            .Select(x => r.Items("DrawingRevisions").Where(d => J.Int(d, "DrawingID") == J.Int(x, "ChildRecordID"))
                          .OrderByDescending(d => J.Bool(d, "IsCurrent")).FirstOrDefault())
            .Where(d => d != null).Select(d => RevisionView(r, d)));
        view["RelatedSpecs"] = new JArray(relations.Where(x => J.Int(x, "ChildRecordType") == SpecRelation)
            .Select(x => Find(r, "SpecSections", "SectionID", J.Int(x, "ChildRecordID"))).Where(s => s != null).Select(s => s.DeepClone()));
        return view;
    }

    static JObject SaveRfi(Req r, JObject body)
    {
        var job = r.RequireJob(J.Str(body, "Job"));
        var rfis = r.Items("RFIs").ToList();
        int id = J.Int(body, "RFIID");
        var rfi = rfis.FirstOrDefault(x => id > 0 && J.Int(x, "RFIID") == id);
        if (id > 0 && rfi == null) throw new ApiError(404, $"RFI {id} not found");
        if (rfi == null)
        {
            var employee = r.Items("Employees").FirstOrDefault(e => J.Str(e, "Username").Equals(r.User.Username, StringComparison.OrdinalIgnoreCase));
            rfi = new JObject
            {
                ["RFIID"] = J.NextId(rfis, "RFIID"),
                ["RFINumber"] = J.NextId(rfis.Where(x => J.Str(x, "Job") == J.Str(job, "JobNumber")), "RFINumber"),
                ["CreatedByName"] = r.User.FullName, ["CreatedByEmpNo"] = J.Str(employee, "HREmpNo"),
                ["CreatedByCompany"] = J.Str(r.Company, "CompanyName"), ["Answers"] = new JArray(),
            };
            r.Col("RFIs").Add(rfi);
        }
        J.Copy(body, rfi, RfiFields);
        if (J.Str(body, "CreatedByName").Length > 0) J.Copy(body, rfi, "CreatedByName", "CreatedByEmpNo"); // the "Created By" picked in the app
        rfi["LastModifiedBy"] = r.User.Username;
        rfi["LastModifiedDate"] = J.Now();
        if (J.Bool(body, "WaitForPDFCache"))
        {
            // The PDF the app then downloads: an RFI_PDF_CACHE attachment dated as the RFI's last change.
            foreach (var old in r.Items("Files").Where(f => J.Int(f, "RecordType") == RfiPdfCache && J.Int(f, "RecordID") == J.Int(rfi, "RFIID")))
                old["Deleted"] = true;
            AddFile(r, RenderRfi(r, rfi), RfiPdfCache, J.Int(rfi, "RFIID"), 1, J.Str(rfi, "Job"),
                $"RFI {RfiNumber(rfi)}.pdf", "application/pdf", createdDate: J.Str(rfi, "LastModifiedDate"));
        }
        return rfi;
    }

    /// <summary>As CRFI.GetRFINumberForDisplay: P (pre-construction), B/I/S by type, then the number.</summary>
    static string RfiNumber(JObject rfi)
    {
        string prefix = (J.Bool(rfi, "PreConstruction") ? "P" : "") + (J.Int(rfi, "Type") switch { 4 => "B", 2 => "I", 3 => "S", _ => "" });
        return (prefix.Length > 0 ? prefix + "-" : "") + J.Int(rfi, "RFINumber").ToString("D3")
               + (J.Int(rfi, "SplitNumber") > 0 ? "." + J.Int(rfi, "SplitNumber") : "");
    }

    static byte[] RenderRfi(Req r, JObject rfi)
    {
        var view = RfiView(r, rfi);
        string Day(string field) => J.Str(rfi, field).Length >= 10 && !J.Str(rfi, field).StartsWith("1900") ? J.Str(rfi, field)[..10] : "";
        var lines = new List<string>
        {
            $"Job: {J.Str(rfi, "Job")}",
            $"Subject: {J.Str(rfi, "Subject")}",
            $"Status: {J.Int(rfi, "Status") switch { 10 => "Draft", 20 => "Issued For Response", 50 => "Complete", _ => "" }}    Urgency: {J.Int(rfi, "Urgency") switch { 10 => "Low", 30 => "Medium", 50 => "High", _ => "" }}",
            $"Date: {Day("DateInit")}    Due: {Day("DueDate")}",
            $"Assigned to: {J.Str(rfi, "AssignedToContactName")} {J.Str(rfi, "AssignedToCompanyName")}",
            $"Created by: {J.Str(rfi, "CreatedByName")}    Last modified: {J.Str(rfi, "LastModifiedDate")} by {J.Str(rfi, "LastModifiedBy")}",
            "", "Question:", J.Str(rfi, "Question"),
        };
        foreach (var answer in J.Items(view, "Answers").OrderBy(a => J.Int(a, "AnswerNumber")))
            lines.AddRange(new[] { "", $"Response {J.Int(answer, "AnswerNumber")} by {J.Str(answer, "AnsweredByContactName")} ({J.Str(answer, "AnsweredByCompanyName")}):", J.Str(answer, "AnswerText") });
        foreach (var drawing in J.Items(view, "RelatedDrawings"))
            lines.Add($"Drawing: {J.Str(drawing["Drawing"], "Number")} rev {J.Str(drawing, "RevisionNumber")} {J.Str(drawing["Drawing"], "Name")}");
        foreach (var spec in J.Items(view, "RelatedSpecs"))
            lines.Add($"Spec section: {J.Str(spec, "SectionNumber")} {J.Str(spec, "Description")}");
        return Pdf.Render($"RFI {RfiNumber(rfi)} — {J.Str(rfi, "Subject")}", lines);
    }
}
