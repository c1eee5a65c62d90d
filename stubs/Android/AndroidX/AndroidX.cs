// Stand-in for the AndroidX libraries the head calls: AppCompatActivity (support action bar), the AppCompat
// Toolbar, and FileProvider (content:// URIs for files under the roots the manifest's file_paths declares).
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.View { }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity
    {
        public AppCompatActivity() { }

        // The toolbar acting as the activity's action bar (its up button goes to OnOptionsItemSelected).
        internal AndroidX.AppCompat.Widget.Toolbar SupportActionBarToolbar { get; private set; }

        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) => SupportActionBarToolbar = toolbar;
    }
}

namespace AndroidX.Core.Content
{
    public class FileProvider : Java.Lang.Object
    {
        // content://<authority>/<root name>/<path under the root>, for a file under one of the provider's roots.
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (authority != StandInPhone.FileProviderAuthority)
                throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var path = Path.GetFullPath(file.AbsolutePath);
            foreach (var (name, rootPath) in StandInPhone.FileProviderRoots)
            {
                var root = Path.GetFullPath(rootPath).TrimEnd('/');
                if (path == root || path.StartsWith(root + "/", StringComparison.Ordinal))
                {
                    var relative = path.Length > root.Length ? path.Substring(root.Length + 1) : "";
                    return Android.Net.Uri.FromParts("content", authority, "/" + Android.Net.Uri.Encode(name) + "/" + Android.Net.Uri.Encode(relative, "/"));
                }
            }
            throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + path);
        }

        // The file behind a content URI of this provider, or null.
        internal static string ResolveUri(Android.Net.Uri uri)
        {
            if (uri == null || uri.Scheme != "content" || uri.Authority != StandInPhone.FileProviderAuthority) return null;
            var segments = uri.EncodedPath.TrimStart('/').Split('/');
            if (segments.Length == 0) return null;
            var root = StandInPhone.FileProviderRoots.FirstOrDefault(r => r.Name == Android.Net.Uri.Decode(segments[0]));
            if (root.Path == null) return null;
            var relative = string.Join("/", segments.Skip(1).Select(Android.Net.Uri.Decode));
            return Path.GetFullPath(Path.Combine(root.Path, relative));
        }
    }
}
