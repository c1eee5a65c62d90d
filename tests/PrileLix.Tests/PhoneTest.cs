// Test harness: each test gets a fresh data folder, a fresh web API stand-in (its state from the shipped data
// file) and a freshly started app on the phone stand-in; Restart() starts the app again on the same data folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using PrileLix.Device;
using PrileLix.Model;
using PrileLix.Server;
using PrileLix.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileLix.Tests
{
    public abstract class PhoneTest : IDisposable
    {
        // The API address, picked once per test run and set before any app type reads Settings.API_URL.
        public static readonly string ApiUrl = PickApiUrl();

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

        public void Dispose()
        {
            Phone.Dispose();
            ForgetAppStatics();
            Server.StopAsync().GetAwaiter().GetResult();
            Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Directory.Delete(DataDirectory, true);
        }

        void StartPhone()
        {
            ForgetAppStatics();
            Phone = new Phone(DataDirectory);
            Phone.Start();
        }

        // What the app keeps in static fields and a new process would not have (the stand-ins reset themselves in Phone.Start).
        static void ForgetAppStatics()
        {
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }
    }
}
