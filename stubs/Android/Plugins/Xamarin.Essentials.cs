// Stand-in for Xamarin.Essentials (the members the app and head call): Preferences kept in the phone's data
// folder, VersionTracking, DeviceInfo, Connectivity (the phone's network switch), Permissions (granted),
// FilePicker (the files handed to the phone), and Email, PhoneDialer, Browser and Clipboard, whose results
// the phone reports as what it shows outside the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.App;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        internal static Application AppContext { get; private set; }
        internal static Activity CurrentActivity { get; private set; }

        public static void Init(Application application) => AppContext = application ?? throw new ArgumentNullException(nameof(application));

        public static void Init(Activity activity, Android.OS.Bundle bundle)
        {
            CurrentActivity = activity ?? throw new ArgumentNullException(nameof(activity));
            AppContext = AppContext ?? activity.Application;
        }

        // Essentials asks for permissions itself only when one is missing; on this phone all are granted,
        // so no request of Essentials is ever pending and there is nothing to complete.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        internal static void Reset()
        {
            AppContext = null;
            CurrentActivity = null;
        }
    }

    // Key/value settings of the app, kept as one JSON object in <data folder>/shared_prefs.json: read on first
    // use, written on every change.
    public static class Preferences
    {
        static readonly object gate = new object();
        static Dictionary<string, JsonNode> values;

        static Dictionary<string, JsonNode> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, JsonNode>();
                var file = StandInPhone.SharedPreferencesFile;
                if (file != null && File.Exists(file))
                {
                    var json = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
                    if (json != null)
                        foreach (var pair in json) values[pair.Key] = pair.Value?.DeepClone();
                }
                return values;
            }
        }

        static void Save()
        {
            var file = StandInPhone.SharedPreferencesFile;
            if (file == null) return;
            var json = new JsonObject();
            foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal)) json[pair.Key] = pair.Value?.DeepClone();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var temp = file + ".tmp";
            File.WriteAllText(temp, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, file, true);
        }

        // Drops what was read, so the next use reads the data folder again (a new process).
        internal static void Unload()
        {
            lock (gate) values = null;
        }

        static T Get<T>(string key, T defaultValue, JsonValueKind kind, Func<JsonValue, T> read, string javaType)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                if (!Values.TryGetValue(key, out var node) || node == null) return defaultValue;
                var value = node as JsonValue;
                var found = node.GetValueKind();
                bool fits = found == kind || (kind == JsonValueKind.True && found == JsonValueKind.False);
                if (value == null || !fits)
                    throw new InvalidCastException($"java.lang.ClassCastException: the preference '{key}' cannot be cast to {javaType}");
                return read(value);
            }
        }

        static void Set(string key, JsonNode value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                if (value == null) Values.Remove(key);
                else Values[key] = value;
                Save();
            }
        }

        public static string Get(string key, string defaultValue) => Get(key, defaultValue, JsonValueKind.String, v => v.GetValue<string>(), "java.lang.String");

        public static bool Get(string key, bool defaultValue) => Get(key, defaultValue, JsonValueKind.True, v => v.GetValue<bool>(), "java.lang.Boolean");

        public static int Get(string key, int defaultValue) => Get(key, defaultValue, JsonValueKind.Number, v => v.GetValue<int>(), "java.lang.Integer");

        // A null string removes the key, as on Android.
        public static void Set(string key, string value) => Set(key, value == null ? null : JsonValue.Create(value));

        public static void Set(string key, bool value) => Set(key, JsonValue.Create(value));

        public static void Set(string key, int value) => Set(key, JsonValue.Create(value));

        public static void Remove(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                if (Values.Remove(key)) Save();
            }
        }
    }

    public static class VersionTracking
    {
        const string VersionsKey = "VersionTracking.Versions";
        const string BuildsKey = "VersionTracking.Builds";

        // The app's version (android:versionName).
        public static string CurrentVersion => StandInPhone.AppVersion;

        // Records this launch's version and build in the version history kept in Preferences.
        public static void Track()
        {
            Add(VersionsKey, CurrentVersion);
            Add(BuildsKey, StandInPhone.AppBuild);
        }

        static void Add(string key, string value)
        {
            var trail = Preferences.Get(key, "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (trail.Contains(value)) return;
            trail.Add(value);
            Preferences.Set(key, string.Join("|", trail));
        }
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name) { this.name = name; }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? string.Empty;
    }

    // The phone the app runs on.
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static string Model => "Device stand-in";
        public static string VersionString => "11";
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4,
    }

    public static class Connectivity
    {
        // Internet while the phone's network is on, else none.
        public static NetworkAccess NetworkAccess => StandInPhone.Network ? NetworkAccess.Internet : NetworkAccess.None;
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4,
    }

    public static partial class Permissions
    {
        // The user grants every permission the app asks for on this phone.
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Camera : BasePermission { }
        public class Photos : BasePermission { }
        public class StorageRead : BasePermission { }
        public class StorageWrite : BasePermission { }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException() { }
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    // A picked file: its path on the phone, name and MIME type (from the extension).
    public class FileResult
    {
        internal FileResult(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
            ContentType = Android.Webkit.MimeTypeMap.MimeTypeForFileName(FileName) ?? "application/octet-stream";
        }

        public string FullPath { get; }
        public string FileName { get; set; }
        public string ContentType { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        // The system file picker: the next file handed to the phone, copied (as Android hands the content
        // over) into the app's cache folder; null when none was handed (the user cancelled).
        public static Task<FileResult> PickAsync()
        {
            var result = StandInPhone.WhileCovered(() =>
            {
                var handed = StandInPhone.TakeHandedFile();
                if (handed == null)
                {
                    StandInPhone.Report("File picker: cancelled (no file handed to the phone)");
                    return null;
                }
                var folder = Path.Combine(StandInPhone.CacheDirectory, "FilePicker", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                var copy = Path.Combine(folder, Path.GetFileName(handed));
                File.Copy(handed, copy);
                StandInPhone.Report("File picker: picked " + handed, "copied to " + copy);
                return new FileResult(copy);
            });
            return Task.FromResult(result);
        }
    }

    public class EmailMessage
    {
        public EmailMessage() { }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; } = new List<string>();
    }

    public static class Email
    {
        // Opens the phone's e-mail app with a new message (reported as shown).
        public static Task ComposeAsync(EmailMessage message)
        {
            message = message ?? new EmailMessage();
            StandInPhone.Report("E-mail app opened with a new message",
                "To: " + string.Join(", ", message.To ?? new List<string>()),
                "Subject: " + (message.Subject ?? ""),
                "Body: " + (message.Body ?? ""));
            return Task.CompletedTask;
        }
    }

    public static class PhoneDialer
    {
        // Opens the phone's dialer with the number (reported as shown).
        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number)) throw new ArgumentNullException(nameof(number));
            StandInPhone.Report("Dialer opened with " + number);
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1,
    }

    public static class Browser
    {
        // Opens the page in the phone's browser (reported as shown).
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            StandInPhone.Report((launchMode == BrowserLaunchMode.External ? "Browser" : "In-app browser") + " opened " + uri.AbsoluteUri);
            return Task.FromResult(true);
        }
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            StandInPhone.Report("Copied to the clipboard", text ?? "");
            return Task.CompletedTask;
        }
    }
}
