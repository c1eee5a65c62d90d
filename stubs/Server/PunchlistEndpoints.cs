// Stand-in for the company's web API: punchlist projects, deficiencies and NCRs with their photos,
// and the quality ITP items.
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public static class PunchlistEndpoints
{
    static readonly string[] DeficiencyFields =
    {
        "ParentDeficiencyID", "ProjectID", "ProjectNumber", "Title", "CostCode", "CostEstimate", "TimberlineVendorID",
        "VendorNameLookup", "CompanyID", "CompanyName", "Source", "Description", "Comments", "VelromexComments",
        "DateCreated", "DateAnticipatedCompletion", "RootCauseAnalysis", "CorrectivePreventativeAction",
        "ClosureWrittenByName", "ClosureApprovedByName", "ClosureCompletedByName", "ClosureReviewedByName",
        "ClosureWrittenByID", "ClosureWrittenByDate", "ClosureApprovedByID", "ClosureApprovedByDate",
        "ClosureCompletedByID", "ClosureCompletedByDate", "ClosureReviewedByID", "ClosureReviewedByDate",
        "Status", "Disposition", "Type", "ScheduleImpactDays", "IsRootCauseAnalysisRequired",
    };

    public static void Map(Routes routes)
    {
        // CProject.GetFromAPI: GetProject?Job= answers the project with its deficiencies, cost codes, companies, areas.
        routes.Get("/Punchlist/GetProject", r =>
        {
            string job = r.Query("Job");
            var project = Project(r, p => J.Str(p, "ProjectNumber") == job) ?? throw new ApiError(404, $"No punchlist project for job {job}");
            var view = (JObject)project.DeepClone();
            view["Deficiencies"] = new JArray(r.Items("Deficiencies").Where(d => J.Int(d, "ProjectID") == J.Int(project, "ProjectID")).Select(d => d.DeepClone()));
            foreach (var code in J.Items(view, "CostCodes")) { code["ProjectNumber"] = job; code["Job"] = job; }
            foreach (var area in J.Items(view, "Areas")) area["ProjectID"] = project["ProjectID"];
            return J.Wrapped(view);
        });

        // CDeficiency.UploadDeficiencies: every stored deficiency; changed (Synchronize) and new ones are kept.
        routes.Post("/Punchlist/SaveDeficiencies", r =>
        {
            var saved = new JArray();
            foreach (var posted in r.BodyArray.OfType<JObject>())
            {
                var existing = r.Items("Deficiencies").FirstOrDefault(d =>
                    J.Str(posted, "DeficiencyGUID").Length > 0 ? J.Str(d, "DeficiencyGUID") == J.Str(posted, "DeficiencyGUID")
                                                               : J.Int(posted, "DeficiencyID") > 0 && J.Int(d, "DeficiencyID") == J.Int(posted, "DeficiencyID"));
                if (existing != null && !J.Bool(posted, "Synchronize")) continue; // an unchanged copy of ours
                saved.Add(SaveDeficiency(r, posted, existing));
            }
            return J.Plain(saved);
        });

        // CDeficiencyImage.UploadDeficiencyImage: SaveDeficiencyImage?DeficiencyGUID=, body a JSON string "data:image/jpeg;base64,...".
        routes.Post("/Punchlist/SaveDeficiencyImage", r =>
        {
            string guid = r.Query("DeficiencyGUID");
            var deficiency = r.Items("Deficiencies").FirstOrDefault(d => J.Str(d, "DeficiencyGUID") == guid)
                             ?? throw new ApiError(404, $"Deficiency {guid} not found; upload the deficiency first");
            byte[] bytes = FileStore.Decode(r.Body?.Type == JTokenType.String ? (string)r.Body : "")
                           ?? throw new ApiError(400, "The body must be a JSON string holding the image as a data URI");
            var size = Images.Size(bytes) ?? (1, 1);
            var image = new JObject
            {
                ["DeficiencyImageID"] = J.NextId(r.Items("DeficiencyImages"), "DeficiencyImageID"),
                ["ImageGUID"] = r.Store.Files.Put(bytes, "image/jpeg"),
                ["DeficiencyGUID"] = guid, ["DeficiencyID"] = deficiency["DeficiencyID"], ["SizeBytes"] = bytes.Length,
                ["Width"] = size.Width, ["Height"] = size.Height, ["AspectRatio"] = Math.Round((double)size.Width / size.Height, 4),
                ["DateUploaded"] = J.Now(), ["UploadedBy"] = r.User.Username, ["UploadedByFullname"] = r.User.FullName,
            };
            r.Col("DeficiencyImages").Add(image);
            deficiency["ContainsPhotos"] = true;
            return J.Plain(image);
        });

        // CDeficiencyImage.GetDeficiencyImageListFromApi: GetProjectImages?ProjectNumber=
        routes.Get("/Punchlist/GetProjectImages", r =>
        {
            var guids = r.Items("Deficiencies").Where(d => J.Str(d, "ProjectNumber") == r.Query("ProjectNumber"))
                .Select(d => J.Str(d, "DeficiencyGUID")).ToHashSet();
            return J.Wrapped(r.Items("DeficiencyImages").Where(i => guids.Contains(J.Str(i, "DeficiencyGUID"))));
        });

        // CDeficiencyImage.GetDeficiencyImagesFromApi: GetDeficiencyImages?DeficiencyGUID=
        routes.Get("/Punchlist/GetDeficiencyImages", r =>
            J.Wrapped(r.Items("DeficiencyImages").Where(i => J.Str(i, "DeficiencyGUID") == r.Query("DeficiencyGUID"))));

        // CITPItem.GetFromAPI: GetITPItems?Job= (the app reads plain or wrapped; answered wrapped).
        routes.Get("/Quality/GetITPItems", r => J.Wrapped(r.Items("ITPItems").Where(i => J.Str(i, "Job") == r.Query("Job"))));
    }

    static JObject Project(Req r, Func<JObject, bool> match) => r.Items("Projects").FirstOrDefault(match);

    static JObject SaveDeficiency(Req r, JObject posted, JObject deficiency)
    {
        var project = Project(r, p => J.Int(p, "ProjectID") == J.Int(posted, "ProjectID"))
                      ?? Project(r, p => J.Str(p, "ProjectNumber") == J.Str(posted, "ProjectNumber"))
                      ?? throw new ApiError(400, $"Unknown punchlist project {J.Int(posted, "ProjectID")}");
        if (deficiency == null)
        {
            var all = r.Items("Deficiencies").ToList();
            int type = J.Int(posted, "Type");
            deficiency = new JObject
            {
                ["DeficiencyID"] = J.NextId(all, "DeficiencyID"),
                ["DeficiencyNumber"] = J.NextId(all.Where(d => J.Int(d, "ProjectID") == J.Int(project, "ProjectID") && J.Int(d, "Type") == type), "DeficiencyNumber"),
                ["DeficiencyGUID"] = J.Str(posted, "DeficiencyGUID") is { Length: > 0 } g ? g : Guid.NewGuid().ToString(),
                ["DateCreated"] = J.Now(),
                ["ContainsPhotos"] = false,
            };
            r.Col("Deficiencies").Add(deficiency);
        }
        J.Copy(posted, deficiency, DeficiencyFields);
        deficiency["ProjectID"] = project["ProjectID"];
        deficiency["ProjectNumber"] = project["ProjectNumber"];
        var company = J.Items(project, "Companies").FirstOrDefault(c => J.Int(c, "CompanyID") == J.Int(posted, "CompanyID"));
        if (company != null) deficiency["CompanyName"] = company["CompanyName"];
        deficiency["LastUpdatedBy"] = r.User.FullName;
        deficiency["DateModified"] = J.Now();
        deficiency["Synchronize"] = false;
        deficiency["Areas"] = new JArray(SelectedAreaItems(project, posted));
        return deficiency;
    }

    /// <summary>The area items picked for the deficiency ("Areas"); items made on the phone (no AreaItemID)
    /// are added to their area first.</summary>
    static IEnumerable<JObject> SelectedAreaItems(JObject project, JObject posted)
    {
        foreach (var item in (posted["Areas"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var area = J.Items(project, "Areas").FirstOrDefault(a => J.Int(a, "AreaID") == J.Int(item, "AreaID"));
            if (area == null) continue;
            var items = J.Arr(area, "Items");
            var known = items.OfType<JObject>().FirstOrDefault(i => J.Int(item, "AreaItemID") > 0
                ? J.Int(i, "AreaItemID") == J.Int(item, "AreaItemID")
                : J.Str(item, "GUID").Length > 0 && J.Str(i, "GUID") == J.Str(item, "GUID"));
            if (known == null)
            {
                if (J.Str(item, "DisplayName").Length == 0) continue;
                known = new JObject
                {
                    ["AreaItemID"] = J.NextId(J.Items(project, "Areas").SelectMany(a => J.Items(a, "Items")), "AreaItemID"),
                    ["AreaID"] = area["AreaID"],
                    ["GUID"] = J.Str(item, "GUID") is { Length: > 0 } g ? g : Guid.NewGuid().ToString(),
                    ["DisplayName"] = J.Str(item, "DisplayName"),
                    ["DisplayOrder"] = items.Count + 1,
                    ["Deleted"] = false,
                };
                items.Add(known);
            }
            yield return (JObject)known.DeepClone();
        }
    }
}
