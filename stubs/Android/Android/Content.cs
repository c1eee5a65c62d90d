// Stand-in for Android.Content (Context, Intent, activity flags), Android.Content.PM enums, Android.Net.Uri
// and Android.Webkit.MimeTypeMap as the head calls them. Folders come from the phone (StandInPhone);
// an activity started by the app is another app on the phone, which reports what it shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        protected Context() { }
        protected Context(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract Context ApplicationContext { get; }

        // The package name of the app, as its manifest declares it.
        public virtual string PackageName => StandInPhone.PackageName;

        // The app's folder in the phone's shared storage (<data folder>/files), or a named folder in it; made if missing.
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var dir = StandInPhone.ExternalFilesDirectory;
            if (!string.IsNullOrEmpty(type)) dir = Path.Combine(dir, type);
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }

        // Starts an activity of another app. Outside an activity Android wants a new task for it.
        public virtual void StartActivity(Intent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (!(this is Activity) && (intent.Flags & ActivityFlags.NewTask) == 0)
                throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity  context requires the FLAG_ACTIVITY_NEW_TASK flag. Is this really what you want?");
            StandInPhone.OpenActivity(intent);
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        protected ContextWrapper(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public override Context ApplicationContext => (Context)StandInPhone.App ?? this;
    }

    public class ActivityNotFoundException : Android.Util.AndroidRuntimeException
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x00000001,
        ClearWhenTaskReset = 0x00080000,
        NewTask = 0x10000000,
        NoHistory = 0x40000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";

        /// <summary>
        /// Extras hold only strings in this stub, unlike Android, whose intent extras also take
        /// numbers, booleans, parcelables and other types.
        /// </summary>
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent() { }
        public Intent(string action) { Action = action; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;

        internal IReadOnlyDictionary<string, string> Extras => extras;

        public override string ToString()
        {
            var text = new StringBuilder("Intent {");
            if (Action != null) text.Append(" act=").Append(Action);
            if (Data != null) text.Append(" dat=").Append(Data);
            if (Type != null) text.Append(" typ=").Append(Type);
            if (Flags != 0) text.Append(" flg=0x").Append(((int)Flags).ToString("x"));
            if (extras.Count > 0) text.Append(" (has extras)");
            return text.Append(" }").ToString();
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Net
{
    // android.net.Uri: an RFC 2396 reference kept as its text.
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString)
        {
            if (uriString == null) throw new ArgumentNullException(nameof(uriString));
            return new Uri(uriString);
        }

        internal static Uri FromParts(string scheme, string authority, string encodedPath)
            => new Uri(scheme + "://" + authority + encodedPath);

        internal string Scheme
        {
            get
            {
                int colon = text.IndexOf(':');
                int slash = text.IndexOf('/');
                return colon > 0 && (slash < 0 || colon < slash) ? text.Substring(0, colon) : null;
            }
        }

        internal string Authority
        {
            get
            {
                int start = text.IndexOf("://", StringComparison.Ordinal);
                if (start < 0) return null;
                start += 3;
                int end = text.IndexOfAny(new[] { '/', '?', '#' }, start);
                return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
            }
        }

        internal string EncodedPath
        {
            get
            {
                int start = text.IndexOf("://", StringComparison.Ordinal);
                start = start < 0 ? (Scheme == null ? 0 : text.IndexOf(':') + 1) : text.IndexOfAny(new[] { '/', '?', '#' }, start + 3);
                if (start < 0) return "";
                int end = text.IndexOfAny(new[] { '?', '#' }, start);
                return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
            }
        }

        // Uri.encode: everything but letters, digits, "_-!.~'()*" and the allowed characters is %-encoded (UTF-8).
        internal static string Encode(string s, string allow = null)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if (b < 128 && (char.IsLetterOrDigit(c) || "_-!.~'()*".IndexOf(c) >= 0 || (allow != null && allow.IndexOf(c) >= 0)))
                    result.Append(c);
                else
                    result.Append('%').Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        internal static string Decode(string s) => System.Uri.UnescapeDataString(s);

        public override string ToString() => text;

        public override bool Equals(object obj) => obj is Uri other && other.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.Webkit
{
    // android.webkit.MimeTypeMap: MIME types by file extension (Android 11's table, common types).
    public sealed class MimeTypeMap : Java.Lang.Object
    {
        /// <summary>
        /// Only a subset of Android's table is listed here, so an extension missing from it gives
        /// null even where Android's own map knows a type for it.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["pdf"] = "application/pdf",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["jpe"] = "image/jpeg",
            ["png"] = "image/png",
            ["gif"] = "image/gif",
            ["bmp"] = "image/x-ms-bmp",
            ["webp"] = "image/webp",
            ["heic"] = "image/heic",
            ["heif"] = "image/heif",
            ["tif"] = "image/tiff",
            ["tiff"] = "image/tiff",
            ["svg"] = "image/svg+xml",
            ["ico"] = "image/x-icon",
            ["doc"] = "application/msword",
            ["dot"] = "application/msword",
            ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel",
            ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint",
            ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["odt"] = "application/vnd.oasis.opendocument.text",
            ["ods"] = "application/vnd.oasis.opendocument.spreadsheet",
            ["rtf"] = "application/rtf",
            ["txt"] = "text/plain",
            ["text"] = "text/plain",
            ["log"] = "text/plain",
            ["csv"] = "text/comma-separated-values",
            ["htm"] = "text/html",
            ["html"] = "text/html",
            ["xml"] = "text/xml",
            ["json"] = "application/json",
            ["zip"] = "application/zip",
            ["rar"] = "application/rar",
            ["7z"] = "application/x-7z-compressed",
            ["eml"] = "message/rfc822",
            ["msg"] = "application/vnd.ms-outlook",
            ["mp4"] = "video/mp4",
            ["m4v"] = "video/mp4",
            ["3gp"] = "video/3gpp",
            ["mov"] = "video/quicktime",
            ["avi"] = "video/avi",
            ["mkv"] = "video/x-matroska",
            ["webm"] = "video/webm",
            ["mp3"] = "audio/mpeg",
            ["m4a"] = "audio/mpeg",
            ["wav"] = "audio/x-wav",
            ["ogg"] = "audio/ogg",
            ["apk"] = "application/vnd.android.package-archive",
        };

        MimeTypeMap() { }

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        // The MIME type for an extension (any case), or null when none is known.
        public string GetMimeTypeFromExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return null;
            return types.TryGetValue(extension, out var type) ? type : null;
        }

        internal static string MimeTypeForFileName(string fileName)
        {
            var ext = Path.GetExtension(fileName ?? "").TrimStart('.');
            return Singleton.GetMimeTypeFromExtension(ext);
        }
    }
}
