// Test harness: each test gets a fresh data folder, a fresh web API stand-in (its state from the shipped data
// file) and a freshly started app on the phone stand-in; Restart() starts the app again on the same data folder.
// Below it, what a user does on the phone that the tests share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json.Linq;
using PrileLix.Device;
using PrileLix.Model;
using PrileLix.Server;
using PrileLix.Utility;
using PrileLix.View;
using SkiaSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileLix.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose give each test
    /// its own folder, server and app. Tests run one at a time because the app keeps static state
    /// and every server uses one port.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        // The API address, picked once per test run and set before any app type reads Settings.API_URL.
        public static readonly string ApiUrl = PickApiUrl();

        /// <summary>
        /// A module initializer runs before any other code in this assembly, including the static
        /// constructors of app types.
        /// </summary>
        [ModuleInitializer]
        internal static void SetApiUrl() => Environment.SetEnvironmentVariable("PRILELIX_API_URL", ApiUrl);

        protected PhoneTest()
        {
            DataDirectory = Directory.CreateTempSubdirectory("prilelix-test-").FullName;
            Server = ServerHost.Start(ApiUrl, ServerHost.DefaultDataFile);
            StartPhone();
        }

        protected string DataDirectory { get; }
        protected WebApplication Server { get; }
        protected Phone Phone { get; private set; }

        // Stops the app (as its process is killed) and starts it again on the same data folder.
        protected void Restart()
        {
            Phone.Dispose();
            StartPhone();
        }

        // Signs in from the menu's title bar through the login page, back on the menu.
        protected void SignIn(string account = "jane.doe@corp.example", bool jv = false)
        {
            Phone.Tap("AppVersionLabel"); // the login area of the title bar
            Phone.Tap(jv ? "Login with @jv.corp.example" : "Login with @corp.example");
            Phone.Answer(account);
            Assert.Equal("Welcome!", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Phone.Back();
        }

        // Signs in as jane.doe and synchronizes (jobs, employees, templates, her forms: 5001), back on the menu.
        protected void SignInAndSync()
        {
            SignIn();
            Phone.Tap("Synchronize");
            Phone.Tap("Start Syncing");
            Assert.Equal("Your data has been successfully synchronized.", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Phone.Back();
        }

        // A menu page; its job picker, when it opens, answered with the job.
        protected void Open(string menuButton, string job)
        {
            Phone.Tap(menuButton);
            if (Phone.TopPage is JobListPage) Phone.Select("JobsListView", job);
        }

        // A list's rows, each as its texts joined by " | ".
        protected List<string> Rows(string list) => Phone.Rows(list).Select(r => string.Join(" | ", Phone.RowTexts(r))).ToList();

        // The open alert as "Title: Message", or null.
        protected string AlertText => Phone.OpenDialog == null ? null : Phone.OpenDialog.Title + ": " + Phone.OpenDialog.Message;

        // A JPEG as a camera would hand it over, of the colour (and named after it, unless a name is given).
        protected string NewPhoto(string colour, string name = null)
        {
            string path = Path.Combine(DataDirectory, name ?? colour + ".jpg");
            using var bitmap = new SKBitmap(64, 48);
            bitmap.Erase(SKColor.Parse(colour));
            using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        // The server as the signed-in user of the main company.
        protected static HttpClient ServerClient()
        {
            var http = new HttpClient();
            // First() throws unless someone is signed in. CompanyID "0" is the main company, while
            // the JV is "1".
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", TokenCache.DefaultShared.ReadItems().First().AccessToken);
            http.DefaultRequestHeaders.Add("CompanyID", "0");
            return http;
        }

        // A GET to the server as the signed-in user of the main company (JSON strings holding JSON are opened).
        protected static JToken ServerGet(string pathAndQuery)
        {
            using var http = ServerClient();
            var body = JToken.Parse(http.GetStringAsync(ApiUrl + pathAndQuery).GetAwaiter().GetResult());
            // Some endpoints return JSON encoded inside a JSON string, so it is parsed twice.
            return body.Type == JTokenType.String ? JToken.Parse((string)body) : body;
        }

        public void Dispose()
        {
            // The app stops before the server and the folder go. The database connection is
            // disposed in ForgetAppStatics, before the folder is deleted.
            Phone.Dispose();
            ForgetAppStatics();
            Server.StopAsync().GetAwaiter().GetResult();
            Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Directory.Delete(DataDirectory, true);
        }

        void StartPhone()
        {
            // Cleared before the new phone starts, so a restart sees only what was stored on disk.
            ForgetAppStatics();
            Phone = new Phone(DataDirectory);
            Phone.Start();
        }

        // What the app keeps in static fields and a new process would not have (the stand-ins reset themselves in Phone.Start).
        static void ForgetAppStatics()
        {
            // The connection is private, so it is reached by reflection and disposed to release
            // the database file before the reference is cleared.
            var connection = typeof(CSQLite).GetProperty("SQLiteConnectionObject", BindingFlags.NonPublic | BindingFlags.Static);
            (connection.GetValue(null) as IDisposable)?.Dispose();
            CSQLite.ClearSQLiteConnectionObject();
            Settings.PROJECT_PHOTO_URL = Settings.DEFAULT_PROJECT_PHOTO_URL;
            Settings.DAILY_JOB_LOG_PHOTO_URL = Settings.DEFAULT_DAILY_JOB_LOG_PHOTO_URL;
            Settings.PUNCHLIST_PHOTO_URL = Settings.DEFAULT_PUNCHLIST_PHOTO_URL;
            typeof(Settings).GetField("SelectedJobNumber", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, CJob.GetDefaultJob().JobNumber);
            CDevice.IsOnAppearingAllowedToExecute = true;
            CAppDetails.IsAppOutdated = false;
            CAppDetails.IsAppUnsupported = false;
            App.IsInForeground = false;
        }

        static string PickApiUrl()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped at once so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }
    }
}
