// Stand-in for the company's web API: JSON helpers, the per-request context and the answer shapes.
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

/// <summary>An error answered to the app: status code, reason phrase and text body.</summary>
public sealed class ApiError : Exception
{
    public int Status { get; }
    public ApiError(int status, string message) : base(message) { Status = status; }
}

/// <summary>Small helpers over Newtonsoft's JObject/JArray, which hold every record.</summary>
public static class J
{
    /// <summary>Parses JSON; dates stay the strings they were written as (no time-zone conversion on the way
    /// through) and comments are skipped (the data file starts with one).</summary>
    public static JToken Parse(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        var token = JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
        while (reader.Read())
            if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text after the JSON value");
        return token;
    }

    public static JArray Arr(JObject o, string name)
    {
        if (o[name] is JArray a) return a;
        a = new JArray();
        o[name] = a;
        return a;
    }

    public static IEnumerable<JObject> Items(JObject o, string name) => Arr(o, name).OfType<JObject>();

    public static string Str(JToken o, string name) => o?[name] is JValue v && v.Value != null ? v.Value.ToString() : "";

    public static int Int(JToken o, string name)
    {
        var t = o?[name];
        if (t == null || t.Type == JTokenType.Null) return 0;
        if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (int)(double)t;
        return int.TryParse(t.ToString(), out var i) ? i : 0;
    }

    public static double Num(JToken o, string name)
    {
        var t = o?[name];
        if (t == null || t.Type == JTokenType.Null) return 0;
        if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (double)t;
        return double.TryParse(t.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    public static bool Bool(JToken o, string name)
    {
        var t = o?[name];
        if (t == null || t.Type == JTokenType.Null) return false;
        if (t.Type == JTokenType.Boolean) return (bool)t;
        if (t.Type == JTokenType.Integer) return (long)t != 0;
        return bool.TryParse(t.ToString(), out var b) && b;
    }

    public static List<int> Ints(JToken o, string name) =>
        o?[name] is JArray a ? a.Select(t => t.Type == JTokenType.Integer ? (int)t : 0).ToList() : new List<int>();

    /// <summary>Next free id: one more than the largest in use (ids handed out never repeat within a run).</summary>
    public static int NextId(IEnumerable<JObject> records, string field, int floor = 0) =>
        Math.Max(floor, records.Select(r => Int(r, field)).DefaultIfEmpty(0).Max()) + 1;

    /// <summary>Copies the listed fields that the source has onto the target.</summary>
    public static JObject Copy(JObject source, JObject target, params string[] fields)
    {
        foreach (var f in fields)
            if (source.TryGetValue(f, out var v)) target[f] = v.DeepClone();
        return target;
    }

    public static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

    public static bool Contains(string text, string keyword) =>
        keyword.Length == 0 || (text ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase);

    public static bool IsShowAll(string job) => job.Length == 0 || job == "Show All";

    /// <summary>Plain JSON answer.</summary>
    public static IResult Plain(object value) =>
        Results.Text(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8);

    /// <summary>A JSON string holding the JSON (the app deserialises the string first, then its content).</summary>
    public static IResult Wrapped(object value) =>
        Results.Text(JsonConvert.SerializeObject(JsonConvert.SerializeObject(value)), "application/json", Encoding.UTF8);
}

/// <summary>What a handler gets: the request, the signed-in user, the selected company's records and the store.</summary>
public sealed class Req
{
    public HttpContext Http { get; init; }
    public Store Store { get; init; }
    public User User { get; init; }
    public JObject Company { get; init; }
    public JToken Body { get; init; }

    public string BaseUrl => $"{Http.Request.Scheme}://{Http.Request.Host}/";
    public string Query(string name) => Http.Request.Query[name].ToString().Trim();
    public string Header(string name) => Http.Request.Headers[name].ToString().Trim();
    public JArray Col(string name) => J.Arr(Company, name);
    public IEnumerable<JObject> Items(string name) => J.Items(Company, name);

    /// <summary>A JSON-valued query parameter. The app does not URL-encode it, so it is taken raw
    /// from the query string (up to the end) and only %-escapes are undone.</summary>
    public JObject QueryJson(string name)
    {
        string raw = Http.Request.QueryString.Value ?? "";
        int at = raw.IndexOf(name + "=", StringComparison.Ordinal);
        if (at < 0) return new JObject();
        string value = Uri.UnescapeDataString(raw[(at + name.Length + 1)..]);
        try { return J.Parse(value) as JObject ?? new JObject(); }
        catch (JsonException) { throw new ApiError(400, $"{name} is not valid JSON"); }
    }

    public JObject BodyObject => Body as JObject ?? throw new ApiError(400, "A JSON object body is expected");
    public JArray BodyArray => Body as JArray ?? throw new ApiError(400, "A JSON array body is expected");

    public JObject Job(string number) => Items("Jobs").FirstOrDefault(j => J.Str(j, "JobNumber") == number);
    public JObject RequireJob(string number) => Job(number) ?? throw new ApiError(404, $"Job {number} not found");
}

/// <summary>Error answer whose reason phrase carries the message (the Android app shows the reason phrase).</summary>
public sealed class ErrorResult(int status, string message) : IResult
{
    public async Task ExecuteAsync(HttpContext ctx)
    {
        ctx.Response.StatusCode = status;
        var feature = ctx.Features.Get<IHttpResponseFeature>();
        if (feature != null)
            feature.ReasonPhrase = new string(message.Where(c => c >= ' ' && c < 127).ToArray());
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.WriteAsync(message);
    }
}
