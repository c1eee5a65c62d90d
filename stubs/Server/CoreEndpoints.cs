// Stand-in for the company's web API: companies, app versions, employees, jobs, project and
// daily-job-log photos, the address book and the policy documents.
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public static class CoreEndpoints
{
    static readonly string[] PhotoFields =
    {
        "ProjectNumber", "ProjectTitle", "ProjectID", "Category", "DateTaken", "Description", "Position",
        "AspectRatio", "SizeBytes", "OriginalHeight", "OriginalWidth",
    };
    const int DailyJobLogs = 92; // CProjectPhoto.eCategory.Daily_Job_Logs

    public static void Map(Routes routes)
    {
        // CompanySelector.PopulateUserCompanies: the companies of the user's tenant, photo buckets on this server.
        routes.Get("/WebPortal/GetUserApiList", r => J.Wrapped(r.User.Companies
            .Select(id => r.Store.Company(id)).Where(c => c != null)
            .Select(c => new JObject
            {
                ["CompanyID"] = J.Str(c, "CompanyID"),
                ["CompanyName"] = J.Str(c, "CompanyName"),
                ["ProjectPhoto_S3_Bucket"] = r.BaseUrl + "buckets/project-photos/",
                ["DailyJobLogPhoto_S3_Bucket"] = r.BaseUrl + "buckets/daily-job-log-photos/",
                ["PunchlistPhoto_S3_Bucket"] = r.BaseUrl + "buckets/punchlist-photos/",
                ["Submittal_Logo_Path"] = $"{r.BaseUrl}logos/{J.Str(c, "CompanyID")}.png",
            })), needsCompany: false);

        // CAppDetails.GetAppVersions?Platform=Android
        routes.Get("/AppDetails/GetAppVersions", r =>
        {
            string platform = r.Query("Platform");
            var versions = J.Items(r.Store.Root, "AppVersions")
                .FirstOrDefault(v => J.Str(v, "Platform").Equals(platform, StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiError(404, $"No app versions for platform '{platform}'");
            return J.Wrapped(new JObject { ["MinimumVersion"] = versions["MinimumVersion"], ["LatestVersion"] = versions["LatestVersion"] });
        }, needsCompany: false);

        // CEmployee.GetFromAPI: plain list.
        routes.Get("/Employees/GetEmployees", r => J.Plain(r.Col("Employees")));

        // CJob.GetJobListFromAPI: GetJobs?Keyword=
        routes.Get("/Jobs/GetJobs", r =>
        {
            string keyword = r.Query("Keyword");
            return J.Wrapped(r.Items("Jobs").Where(j => J.Contains(J.Str(j, "JobNumber") + " " + J.Str(j, "JobName"), keyword)));
        });

        // CProjectPhoto.GetProjectPhotoList: every photo of the company (project and daily job log).
        routes.Get("/Jobs/GetPhotos", r => J.Wrapped(r.Items("Photos")));
        routes.Post("/Jobs/SavePhoto", r => SavePhoto(r, daily: false));
        routes.Post("/DailyJobLogs/SavePhoto", r => SavePhoto(r, daily: true));
        routes.Delete("/Jobs/DeletePhoto", r => DeletePhoto(r, p => J.Int(p, "PhotoID").ToString() == r.Query("PhotoID")));
        routes.Delete("/DailyJobLogs/DeletePhoto", r => DeletePhoto(r, p => J.Str(p, "S3GUID") == r.Query("S3GUID")));

        // CContact / CCompany: contacts on a job, and the whole address book.
        routes.Get("/AddressBook/GetJobContacts", r =>
        {
            string job = r.Query("JobNumber"), keyword = r.Query("Keyword");
            return J.Wrapped(r.Items("Contacts").Where(c => J.Str(c, "JobNumber") == job && ContactMatches(c, keyword)));
        });
        routes.Get("/AddressBook/GetContacts", r =>
        {
            string job = r.Query("JobNumber"), keyword = r.Query("Keyword");
            return J.Wrapped(r.Items("Contacts")
                .Where(c => (J.IsShowAll(job) || J.Str(c, "JobNumber") == job) && ContactMatches(c, keyword))
                .GroupBy(c => J.Int(c, "ContactID")).Select(g => g.First()));
        });

        // CDocument.GetDocumentURLFromApi: header DocumentID; the URL as a JSON string inside a JSON string.
        routes.Get("/Policies/GetPDF", r =>
        {
            int id = int.TryParse(r.Header("DocumentID"), out int i) ? i : 0;
            if (r.Store.Policy(id) == null) throw new ApiError(404, $"No policy document {id}");
            return J.Wrapped($"{r.BaseUrl}policies/{id}.pdf");
        }, needsCompany: false);
    }

    static bool ContactMatches(JObject c, string keyword) =>
        J.Contains(string.Join(" ", new[] { "FullName", "CompanyName", "JobTitle", "Email", "PhoneNumber", "MobileNumber" }
            .Select(f => J.Str(c, f))), keyword);

    /// <summary>New photos carry the JPEG as a data URI in S3GUID; known photos (PhotoID or S3GUID) are updated.</summary>
    static IResult SavePhoto(Req r, bool daily)
    {
        var body = r.BodyObject;
        byte[] bytes = FileStore.Decode(J.Str(body, "S3GUID"));
        var photos = r.Items("Photos").ToList();
        var photo = bytes != null ? null
            : photos.FirstOrDefault(p => J.Int(body, "PhotoID") > 0 ? J.Int(p, "PhotoID") == J.Int(body, "PhotoID")
                                                                    : J.Str(p, "S3GUID") == J.Str(body, "S3GUID"));
        if (photo == null && bytes == null) throw new ApiError(400, "Photo data is missing");

        var job = r.RequireJob(J.Str(body, "ProjectNumber"));
        if (photo == null)
        {
            photo = new JObject
            {
                ["PhotoID"] = J.NextId(photos, "PhotoID"),
                ["UploadedBy"] = r.User.FullName,
                ["UploadedByUsername"] = r.User.Username,
                ["Deleted"] = 0,
                ["MobileAppCanEdit"] = 1,
            };
            r.Col("Photos").Add(photo);
        }
        J.Copy(body, photo, PhotoFields);
        if (J.Str(photo, "ProjectTitle").Length == 0) photo["ProjectTitle"] = J.Str(job, "JobName");
        if (daily) photo["Category"] = DailyJobLogs;
        if (bytes != null)
        {
            photo["S3GUID"] = r.Store.Files.Put(bytes, "image/jpeg");
            photo["SizeBytes"] = bytes.Length;
            if (Images.Size(bytes) is { } size)
            {
                photo["OriginalWidth"] = size.Width;
                photo["OriginalHeight"] = size.Height;
                photo["AspectRatio"] = Math.Round((double)size.Width / size.Height, 4);
            }
        }
        return J.Plain(photo);
    }

    static IResult DeletePhoto(Req r, Func<JObject, bool> match)
    {
        var photo = r.Items("Photos").FirstOrDefault(match) ?? throw new ApiError(404, "Photo not found");
        photo.Remove();
        return J.Plain(new JObject { ["Message"] = "Deleted" });
    }
}
