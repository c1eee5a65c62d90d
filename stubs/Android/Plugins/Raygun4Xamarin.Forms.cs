// Stand-in for Raygun4Xamarin.Forms (crash and error reporting): reports go to the phone's log
// (StandInPhone reports) instead of Raygun's servers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Raygun4Xamarin.Forms
{
    public class RaygunSettings
    {
        /// <summary>
        /// The API key is kept but never read; the real client attaches it to every report it sends
        /// so Raygun can tell which application the report belongs to.
        /// </summary>
        public RaygunSettings(string apiKey) { ApiKey = apiKey; }
        public string ApiKey { get; }
        public string ApplicationVersion { get; set; }
    }

    public class RaygunUserInfo
    {
        public RaygunUserInfo(string identifier) { Identifier = identifier; }
        public string Identifier { get; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public bool IsAnonymous { get; set; }
        public override string ToString() => $"{Identifier} ({FullName}, {Email}{(IsAnonymous ? ", anonymous" : "")})";
    }

    public class RaygunClient
    {
        readonly RaygunSettings settings;
        bool crashReporting;

        RaygunClient(RaygunSettings settings) { this.settings = settings; }

        // The client made by Init (null before).
        public static RaygunClient Current { get; private set; }

        public static RaygunClient Init(RaygunSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            Current?.DisableCrashReporting();
            Current = new RaygunClient(settings);
            return Current;
        }

        public RaygunUserInfo User { get; set; }

        // Whether page timings and sessions are measured (nothing is sent anywhere from this phone).
        internal bool RealUserMonitoring { get; private set; }

        // Reports unhandled exceptions (a crash) before the process goes down.
        public void EnableCrashReporting()
        {
            if (crashReporting) return;
            crashReporting = true;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        void DisableCrashReporting()
        {
            if (!crashReporting) return;
            crashReporting = false;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }

        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception) Write("Raygun crash report", exception, new List<string> { "UnhandledException" }, null);
        }

        void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
            => Write("Raygun crash report", e.Exception, new List<string> { "UnobservedTaskException" }, null);

        /// <summary>
        /// This only sets a flag, whereas the real client begins recording sessions and page
        /// timings once this is called.
        /// </summary>
        public void EnableRealUserMonitoring() => RealUserMonitoring = true;

        // Sends an error report (written to the phone's log).
        public void Send(Exception exception, IList<string> tags = null, IDictionary<string, object> customData = null)
        {
            if (exception == null) return;
            Write("Raygun error report", exception, tags, customData);
        }

        void Write(string title, Exception exception, IList<string> tags, IDictionary<string, object> customData)
        {
            var details = new List<string> { exception.GetType().FullName + ": " + exception.Message };
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
                details.Add("inner " + inner.GetType().FullName + ": " + inner.Message);
            // Only the first line of the stack trace is logged, while the real client sends every
            // frame of the trace with the report.
            var frame = exception.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(frame)) details.Add(frame);
            if (tags != null && tags.Count > 0) details.Add("tags: " + string.Join(", ", tags));
            if (customData != null)
                foreach (var pair in customData) details.Add("data " + pair.Key + ": " + pair.Value);
            if (User != null) details.Add("user: " + User);
            details.Add("version: " + (settings.ApplicationVersion ?? "?"));
            global::Android.App.StandInPhone.Report(title, details.ToArray());
        }

        internal static void Reset()
        {
            Current?.DisableCrashReporting();
            Current = null;
        }
    }
}

namespace Raygun4Xamarin.Forms.Android
{
    public static class RaygunPlatform
    {
        // The activity the reports' environment details come from.
        internal static global::Android.App.Activity Activity { get; private set; }

        public static void Configure(global::Android.App.Activity activity) => Activity = activity ?? throw new ArgumentNullException(nameof(activity));
    }
}
