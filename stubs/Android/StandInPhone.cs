// Stand-in for the phone and its OS around the app: the one hook through which the device program (and the
// tests) set the phone up, hand it files, switch the network, answer other activities, drive the app's
// lifecycle and run background jobs, and through which the phone reports what it shows outside the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Runtime;

[assembly: InternalsVisibleTo("PrileLix.Device")]
[assembly: InternalsVisibleTo("PrileLix.Tests")]

namespace Android.App
{
    internal static class StandInPhone
    {
        static readonly object gate = new object();
        static string dataDirectory;
        static bool network = true;
        static readonly Queue<string> handedPhotos = new Queue<string>();
        static readonly Queue<string> handedFiles = new Queue<string>();
        static readonly List<string> reports = new List<string>();
        static readonly List<Activity> activities = new List<Activity>();
        static string fileProviderAuthority;
        static List<(string Name, string Kind, string Path)> fileProviderRoots = new List<(string, string, string)> { ("external_files", "external-files-path", ".") };

        // ================= the phone's settings (set before the app starts) =================

        // The phone's storage for this app. <DataDirectory>/files is the app's external files folder
        // (Context.GetExternalFilesDir(null)); Essentials Preferences live in <DataDirectory>/shared_prefs.json,
        // the ADAL token cache in <DataDirectory>/adal_token_cache.json; <DataDirectory>/cache is the cache
        // folder and <DataDirectory>/Pictures the phone's public photo album. Changing it drops what was loaded.
        public static string DataDirectory
        {
            get => dataDirectory;
            set
            {
                if (value != null) value = Path.GetFullPath(value);
                if (value == dataDirectory) return;
                dataDirectory = value;
                Xamarin.Essentials.Preferences.Unload();
                Microsoft.IdentityModel.Clients.ActiveDirectory.TokenCache.Unload();
            }
        }

        // The installed app, as its AndroidManifest.xml declares it (ReadManifest sets these).
        public static string PackageName { get; set; }
        public static string AppVersion { get; set; } = "1.0";   // android:versionName
        public static string AppBuild { get; set; } = "1";       // android:versionCode

        // The authority of the app's FileProvider (default: <PackageName>.fileprovider).
        public static string FileProviderAuthority
        {
            get => fileProviderAuthority ?? (PackageName == null ? null : PackageName + ".fileprovider");
            set => fileProviderAuthority = value;
        }

        // The FileProvider's roots: (name in the URI, folder on the phone). Default: the app's external files folder as "external_files".
        public static IReadOnlyList<(string Name, string Path)> FileProviderRoots
        {
            get
            {
                lock (gate)
                    return fileProviderRoots.Select(r => (r.Name, Path.GetFullPath(Path.Combine(RootFolder(r.Kind), r.Path)))).ToList();
            }
        }

        static string RootFolder(string kind)
        {
            switch (kind)
            {
                case "external-files-path":
                case "files-path": return ExternalFilesDirectory;
                case "cache-path":
                case "external-cache-path": return CacheDirectory;
                default: return RequireDataDirectory();
            }
        }

        // Reads the package name, version and FileProvider (authority and its file_paths roots) from the
        // head's AndroidManifest.xml; resourcesDirectory defaults to ../Resources next to the manifest's folder.
        public static void ReadManifest(string manifestPath, string resourcesDirectory = null)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(manifestPath).Root;
            PackageName = (string)manifest.Attribute("package") ?? PackageName;
            AppVersion = (string)manifest.Attribute(android + "versionName") ?? AppVersion;
            AppBuild = (string)manifest.Attribute(android + "versionCode") ?? AppBuild;
            var provider = manifest.Descendants("provider")
                .FirstOrDefault(p => ((string)p.Attribute(android + "name") ?? "").EndsWith("FileProvider", StringComparison.Ordinal));
            if (provider == null) return;
            fileProviderAuthority = ((string)provider.Attribute(android + "authorities"))?.Split(';')[0];
            var pathsResource = provider.Elements("meta-data")
                .Where(m => (string)m.Attribute(android + "name") == "android.support.FILE_PROVIDER_PATHS")
                .Select(m => (string)m.Attribute(android + "resource")).FirstOrDefault();
            if (pathsResource == null || !pathsResource.StartsWith("@xml/", StringComparison.Ordinal)) return;
            resourcesDirectory = resourcesDirectory ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), "..", "Resources");
            var pathsFile = Path.Combine(resourcesDirectory, "xml", pathsResource.Substring(5) + ".xml");
            if (!File.Exists(pathsFile)) return;
            var roots = XDocument.Load(pathsFile).Root.Elements()
                .Select(e => ((string)e.Attribute("name"), e.Name.LocalName, (string)e.Attribute("path") ?? "."))
                .ToList();
            lock (gate) fileProviderRoots = roots;
        }

        static string RequireDataDirectory()
            => dataDirectory ?? throw new InvalidOperationException("The phone has no data folder: set StandInPhone.DataDirectory before starting the app.");

        internal static string ExternalFilesDirectory => Path.Combine(RequireDataDirectory(), "files");
        internal static string CacheDirectory => Path.Combine(RequireDataDirectory(), "cache");
        internal static string PublicPicturesDirectory => Path.Combine(RequireDataDirectory(), "Pictures");
        internal static string SharedPreferencesFile => dataDirectory == null ? null : Path.Combine(dataDirectory, "shared_prefs.json");
        internal static string TokenCacheFile => dataDirectory == null ? null : Path.Combine(dataDirectory, "adal_token_cache.json");

        // ================= network =================

        // Whether the phone is online (Connectivity.NetworkAccess Internet) or not (None).
        public static bool Network
        {
            get => network;
            set
            {
                if (network == value) return;
                network = value;
                System.Net.Http.HttpClient.DefaultProxy = value ? onlineProxy : new NoNetwork();
            }
        }

        // Offline, the app's web requests fail as on a phone without network: each new HttpClient goes through
        // this proxy, where nothing listens.
        static readonly System.Net.IWebProxy onlineProxy = System.Net.Http.HttpClient.DefaultProxy;

        sealed class NoNetwork : System.Net.IWebProxy
        {
            public System.Net.ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri destination) => new Uri("http://127.0.0.1:1/");
            public bool IsBypassed(Uri host) => false;
        }

        // ================= files handed to the phone =================

        // The next photo the camera takes or the gallery picks (Plugin.Media).
        public static void HandPhoto(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("No such photo", path);
            lock (gate) handedPhotos.Enqueue(Path.GetFullPath(path));
        }

        // The next file the file picker picks (Essentials FilePicker).
        public static void HandFile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("No such file", path);
            lock (gate) handedFiles.Enqueue(Path.GetFullPath(path));
        }

        internal static string TakeHandedPhoto() { lock (gate) return handedPhotos.Count > 0 ? handedPhotos.Dequeue() : null; }

        internal static List<string> TakeAllHandedPhotos()
        {
            lock (gate)
            {
                var all = handedPhotos.ToList();
                handedPhotos.Clear();
                return all;
            }
        }

        internal static string TakeHandedFile() { lock (gate) return handedFiles.Count > 0 ? handedFiles.Dequeue() : null; }

        // ================= what the phone shows outside the app =================

        // One text line per call, as the phone shows it: e-mails composed, numbers dialled, pages and files
        // opened, clipboard text, photos taken, crash and error reports.
        public static event Action<string> Opened;

        // Every line reported since the last Reset.
        public static IReadOnlyList<string> Reports { get { lock (gate) return reports.ToList(); } }

        // Reports a title line and indented detail lines (multi-line details are split into lines).
        internal static void Report(string title, params string[] details)
        {
            var lines = new List<string> { title };
            foreach (var detail in details.Where(d => d != null))
            {
                var parts = detail.Replace("\r\n", "\n").Split('\n');
                lines.Add("  " + parts[0]);
                lines.AddRange(parts.Skip(1).Select(p => "    " + p));
            }
            lock (gate) reports.AddRange(lines);
            var handler = Opened;
            if (handler != null) foreach (var line in lines) handler(line);
        }

        // Another app's activity, started with Context.StartActivity (e.g. a viewer for a file).
        internal static void OpenActivity(Intent intent)
        {
            var details = new List<string>();
            if (intent.Data != null)
            {
                var file = AndroidX.Core.Content.FileProvider.ResolveUri(intent.Data);
                details.Add("data: " + intent.Data);
                if (file != null)
                {
                    details.Add("file: " + file + (File.Exists(file) ? "" : " (no such file)"));
                    if ((intent.Flags & ActivityFlags.GrantReadUriPermission) == 0) details.Add("(no permission to read it was granted)");
                }
            }
            if (intent.Type != null) details.Add("type: " + intent.Type);
            foreach (var extra in intent.Extras) details.Add(extra.Key + ": " + extra.Value);
            Report("Opened " + (intent.Action ?? "an activity"), details.ToArray());
        }

        // ================= activities started for result =================

        // Called when an activity starts another for result: (caller, intent, requestCode). The device answers
        // later with caller.SendActivityResult(requestCode, resultCode, data) (or AnswerSignIn). Unset: no
        // activity can handle the intent (ActivityNotFoundException).
        public static Action<Activity, Intent, int> ActivityForResultHandler { get; set; }

        // The sign-in (ADAL) request: its action, extras, and the extra of the answer.
        public const string SignInAction = "com.microsoft.aad.adal.AUTHENTICATE";
        public const string ExtraAuthority = "authority";
        public const string ExtraResource = "resource";
        public const string ExtraClientId = "client_id";
        public const string ExtraRedirectUri = "redirect_uri";
        public const string ExtraAccount = "account";

        // Answers a sign-in request: the account typed, or empty/null when the user cancelled.
        public static void AnswerSignIn(Activity caller, int requestCode, string account)
        {
            if (string.IsNullOrWhiteSpace(account))
                caller.SendActivityResult(requestCode, Result.Canceled, null);
            else
                caller.SendActivityResult(requestCode, Result.Ok, new Intent().PutExtra(ExtraAccount, account.Trim()));
        }

        // ================= the app's process and activities =================

        // The running Application (null before StartApp and after Reset).
        public static Application App { get; private set; }

        // The app's activity on top (null when none runs).
        public static Activity CurrentActivity { get { lock (gate) return activities.LastOrDefault(a => a.State != Activity.LifeState.Destroyed); } }

        // Whether other apps' activities (camera, gallery, file picker, sign-in) cover the app's activity
        // while they are used, as on a phone: the activity pauses and stops (Xamarin.Forms: OnSleep) and
        // restarts and resumes afterwards (OnResume).
        public static bool OtherActivitiesCoverApp { get; set; } = true;

        internal static void Attach(Application app) => App = app;

        // Starts the app as Android does: creates the [Application] class of the head (ctor (IntPtr,
        // JniHandleOwnership)) and calls OnCreate, then creates the MainLauncher [Activity] and takes it through
        // create, start and resume. Returns the activity.
        public static Activity StartApp(Assembly head)
        {
            var types = head.GetTypes();
            var appType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
            Application app;
            if (appType == null)
                app = new Application();
            else if (appType.GetConstructor(new[] { typeof(IntPtr), typeof(JniHandleOwnership) }) != null)
                app = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            else
                app = (Application)Activator.CreateInstance(appType);
            app.OnCreate();
            var activityType = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("The head has no [Activity(MainLauncher = true)].");
            return LaunchActivity(activityType, new Intent(Intent.ActionMain));
        }

        // Creates an activity of the app and takes it through create, start and resume.
        public static Activity LaunchActivity(Type activityType, Intent intent)
        {
            var activity = (Activity)Activator.CreateInstance(activityType);
            activity.Application = App;
            activity.Intent = intent;
            var below = CurrentActivity;
            lock (gate) activities.Add(activity);
            if (below != null && below.State == Activity.LifeState.Resumed) below.PerformPause();
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            if (below != null && below.State == Activity.LifeState.Paused) below.PerformStop();
            return activity;
        }

        // The home button: the app goes to the background (pause, stop).
        public static void MoveToBackground() => CurrentActivity?.MoveTaskToBack(true);

        // The app is brought back from the background (restart, start, resume).
        public static void BringToForeground() => CurrentActivity?.Uncover();

        // The activity the user sees and touches (resumed), or null while the app is in the background.
        static Activity Foreground => CurrentActivity is Activity a && a.State == Activity.LifeState.Resumed ? a : null;

        // The back button (it goes to the activity in the foreground).
        public static void Back() => Foreground?.OnBackPressed();

        // The toolbar's up (home) button; true when the activity handled it.
        public static bool Up() => Foreground?.OnOptionsItemSelected(new Android.Views.MenuItemStandIn(Android.Resource.Id.Home)) ?? false;

        // Another app covers the current activity for a while (camera, gallery, file picker), as on a phone.
        internal static T WhileCovered<T>(Func<T> use)
        {
            var activity = OtherActivitiesCoverApp ? CurrentActivity : null;
            if (activity == null || activity.State != Activity.LifeState.Resumed) return use();
            activity.Cover();
            try { return use(); }
            finally { activity.Uncover(); }
        }

        // ================= background jobs (Shiny) =================

        // The jobs the app registered at start (ShinyOnCreate).
        public static IReadOnlyList<Shiny.Jobs.JobInfo> Jobs => Shiny.ShinyHost.Jobs;

        // Runs the registered jobs as the OS would in the background: each job whose RequiredInternetAccess the
        // network state meets is created and run on a background thread, one after another. Returns the jobs
        // that ran. The main loop must keep running meanwhile (jobs may post to it).
        public static Task<IReadOnlyList<Shiny.Jobs.JobInfo>> RunJobs(CancellationToken cancelToken = default)
            => Shiny.ShinyHost.RunJobs(cancelToken);

        // ================= a new process =================

        // Forgets everything held in memory, as when the app's process is killed and started again: the app and
        // its activities, loaded Preferences and token cache (read again from the data folder on next use),
        // handed files, reports, registered jobs, network back on. Phone settings (data folder,
        // manifest values) and the device's handlers and subscriptions stay.
        public static void Reset()
        {
            lock (gate)
            {
                handedPhotos.Clear();
                handedFiles.Clear();
                reports.Clear();
                activities.Clear();
            }
            App = null;
            network = true;
            System.Net.Http.HttpClient.DefaultProxy = onlineProxy;
            Xamarin.Essentials.Preferences.Unload();
            Xamarin.Essentials.Platform.Reset();
            Microsoft.IdentityModel.Clients.ActiveDirectory.TokenCache.Unload();
            Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationAgentContinuationHelper.Reset();
            Shiny.ShinyHost.Reset();
            Raygun4Xamarin.Forms.RaygunClient.Reset();
            Plugin.CurrentActivity.CrossCurrentActivity.Reset();
            FFImageLoading.ImageService.Reset();
            Xamarin.Forms.Forms.Reset();
        }
    }
}
