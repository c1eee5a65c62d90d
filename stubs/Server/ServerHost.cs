// Stand-in for the company's web API: starts the ASP.NET Core minimal API on 127.0.0.1 with every
// endpoint the app calls, plus the plain file URLs (signed files, photo buckets, blobs, policies, logos).
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public static class ServerHost
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    /// <summary>The data file shipped beside the server (copied to the output folder of the server and of its referrers).</summary>
    public static string DefaultDataFile => Path.Combine(AppContext.BaseDirectory, "data.json");

    /// <summary>Loads the data file (fresh state each time), starts listening on 127.0.0.1 at the url's port
    /// and returns the running app (stop it with StopAsync / DisposeAsync).</summary>
    public static WebApplication Start(string url, string dataFile, bool log = false)
    {
        var store = Store.Load(dataFile);
        byte[] signInKey = Encoding.UTF8.GetBytes(
            Environment.GetEnvironmentVariable("PRILELIX_SIGNIN_KEY") is { Length: > 0 } k ? k : "prilelix-sign-in-stand-in");
        int port = new Uri(url).Port;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o =>
        {
            o.Listen(IPAddress.Loopback, port);
            o.Limits.MaxRequestBodySize = 200_000_000; // photos travel as base64 in JSON
        });

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            // The app builds some URLs with a double slash ("Expenses//SaveExpense"): one slash is meant.
            ctx.Request.Path = new PathString(Regex.Replace(ctx.Request.Path.Value ?? "/", "/{2,}", "/"));
            await next();
            if (log) Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
        });
        app.UseRouting(); // after the slash fix, so endpoints match the fixed path

        var routes = new Routes(app, store, signInKey);
        CoreEndpoints.Map(routes);
        FormsEndpoints.Map(routes);
        PunchlistEndpoints.Map(routes);
        DocumentEndpoints.Map(routes);
        MoneyEndpoints.Map(routes);
        MapFileUrls(app, store);

        app.Start();
        return app;
    }

    /// <summary>URLs the app opens without a token: they are handed out by the endpoints above.</summary>
    static void MapFileUrls(WebApplication app, Store store)
    {
        // Signed download URL of a stored file (file attachments).
        app.MapGet("/files/{guid}/{name}", (HttpContext ctx, string guid) =>
        {
            lock (store.Gate)
            {
                if (!store.Files.Verify(guid, ctx.Request.Query["Expires"], ctx.Request.Query["Signature"]))
                    return new ErrorResult(403, "Expired or invalid signature");
                var file = store.Files.Get(guid);
                return file == null ? new ErrorResult(404, "No such file") : Results.Bytes(file.Bytes, file.Mime);
            }
        });

        // Photo "buckets" and expense/PO blobs: {guid}.jpg or {guid}_{width}.jpg.
        IResult Photo(string fileName)
        {
            var m = Regex.Match(fileName, @"^(?<guid>.+?)(_(?<w>\d+))?\.jpe?g$", RegexOptions.IgnoreCase);
            lock (store.Gate)
            {
                var file = m.Success ? store.Files.Get(m.Groups["guid"].Value) : null;
                if (file == null) return new ErrorResult(404, "No such photo");
                byte[] bytes = m.Groups["w"].Success ? Images.Resize(file.Bytes, int.Parse(m.Groups["w"].Value)) : file.Bytes;
                return Results.Bytes(bytes, "image/jpeg");
            }
        }
        app.MapGet("/buckets/{bucket}/{file}", (string bucket, string file) => Photo(file));
        app.MapGet("/blobs/{file}", (string file) => Photo(file));

        // Policy documents (CollectiveAgreementPage), rendered from the data file.
        app.MapGet("/policies/{file}", (string file) =>
        {
            var policy = int.TryParse(Path.GetFileNameWithoutExtension(file), out int id) ? store.Policy(id) : null;
            if (policy == null) return new ErrorResult(404, "No such policy");
            return Results.Bytes(Pdf.Render(J.Str(policy, "Title"), J.Arr(policy, "Lines").Select(l => l.ToString())), "application/pdf");
        });

        // Company logos (CompanySelector.Submittal_Logo_Path).
        app.MapGet("/logos/{file}", (string file) =>
        {
            var company = store.Company(Path.GetFileNameWithoutExtension(file));
            if (company == null) return new ErrorResult(404, "No such logo");
            return Results.Bytes(Images.Solid(J.Str(company, "LogoColor") is { Length: > 0 } c ? c : "#336699", 240, 80, png: true), "image/png");
        });
    }
}

/// <summary>Registers the app's calls: each checks the token (and the company unless told not to),
/// reads the JSON body, then runs the handler under the store's lock.</summary>
public sealed class Routes(WebApplication app, Store store, byte[] signInKey)
{
    public void Get(string path, Func<Req, IResult> handler, bool needsCompany = true) => Add("GET", path, handler, needsCompany);
    public void Post(string path, Func<Req, IResult> handler) => Add("POST", path, handler, true);
    public void Delete(string path, Func<Req, IResult> handler) => Add("DELETE", path, handler, true);

    void Add(string method, string path, Func<Req, IResult> handler, bool needsCompany)
    {
        app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
        {
            try
            {
                var user = Auth.ReadUser(ctx, store, signInKey);
                var company = needsCompany ? Auth.ReadCompany(ctx, store, user) : null;
                JToken body = null;
                string text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
                if (text.Trim().Length > 0)
                {
                    try { body = J.Parse(text); }
                    catch (JsonException) { throw new ApiError(400, "The body is not valid JSON"); }
                }
                lock (store.Gate)
                    return handler(new Req { Http = ctx, Store = store, User = user, Company = company, Body = body });
            }
            catch (ApiError e) { return new ErrorResult(e.Status, e.Message); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}: {e}");
                return new ErrorResult(500, e.Message);
            }
        });
    }
}
