// Stand-in for the company's web API: the records, loaded fresh from the data file on every start
// and kept in memory (nothing is written back to the file).
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public sealed class Store
{
    public JObject Root { get; }
    public FileStore Files { get; } = new();
    /// <summary>One request at a time touches the records.</summary>
    public object Gate { get; } = new();

    Store(JObject root) { Root = root; }

    public static Store Load(string dataFile)
    {
        var root = J.Parse(File.ReadAllText(dataFile)) as JObject
                   ?? throw new InvalidDataException($"{dataFile} does not hold a JSON object");
        var store = new Store(root);
        store.SeedFiles();
        return store;
    }

    public IEnumerable<JObject> Companies => J.Items(Root, "Companies");

    public JObject Company(string id) => Companies.FirstOrDefault(c => J.Str(c, "CompanyID") == id);

    /// <summary>"TenantCompanies": { tenant id: [company ids] } — which companies a tenant's users may use.</summary>
    public List<string> CompaniesForTenant(string tenant) =>
        (Root["TenantCompanies"]?[tenant] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>();

    public JObject Policy(int id) => J.Items(Root, "Policies").FirstOrDefault(p => J.Int(p, "DocumentID") == id);

    /// <summary>Records may carry "Seed": a colour ("#RRGGBB", a JPEG photo is made) or {"Title","Lines"}
    /// (a PDF is rendered). The file goes to the file store and its GUID into the record's GUID field.</summary>
    void SeedFiles()
    {
        var guidField = new Dictionary<string, string>
        {
            ["Photos"] = "S3GUID", ["Files"] = "S3GUID", ["DeficiencyImages"] = "ImageGUID",
            ["Expenses"] = "ImageGUID", ["PurchaseOrders"] = "ImageGUID",
        };
        foreach (var company in Companies)
            foreach (var (collection, field) in guidField)
                foreach (var record in J.Items(company, collection).Where(r => r["Seed"] != null))
                {
                    JToken seed = record["Seed"];
                    record.Remove("Seed");
                    byte[] bytes = seed.Type == JTokenType.String
                        ? Images.Solid(seed.ToString(), 640, 480)
                        : Pdf.Render(J.Str(seed, "Title"), (seed["Lines"] as JArray)?.Select(l => l.ToString()) ?? []);
                    string mime = seed.Type == JTokenType.String ? "image/jpeg" : "application/pdf";
                    string guid = Files.Put(bytes, mime, J.Str(record, field));
                    record[field] = guid;
                    if (collection == "Files") Files.Describe(record, bytes, mime);
                }
    }
}
