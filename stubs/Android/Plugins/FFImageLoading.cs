// Stand-in for FFImageLoading (Xamarin.FFImageLoading.Forms): CachedImage is an image view that loads its
// source (file, web address, stream) through the image service's memory cache (and a disk cache for
// downloads) and keeps what it shows (the image, or the error or loading placeholder) as values; nothing is
// drawn. InvalidateCache drops cached entries as FFImageLoading does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Cache;
using FFImageLoading.Work;
using SkiaSharp;
using Xamarin.Forms;

namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        Memory = 0,
        Disk = 1,
        All = 2,
        None = 3,
    }
}

namespace FFImageLoading.Work
{
    // What was loaded for a source: its cache key and the image's size in pixels.
    internal sealed class ImageInformation
    {
        public ImageInformation(string key, int width, int height)
        {
            Key = key;
            OriginalWidth = width;
            OriginalHeight = height;
        }

        public string Key { get; }
        public int OriginalWidth { get; }
        public int OriginalHeight { get; }

        public override string ToString() => $"{Key} ({OriginalWidth}x{OriginalHeight})";
    }
}

namespace FFImageLoading
{
    // The image service: loads image sources, with a memory cache (by key) and a disk cache of downloads
    // (<cache folder>/image_manager_disk_cache, files named by the MD5 of the key).
    internal static class ImageService
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, ImageInformation> memory = new Dictionary<string, ImageInformation>();
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static string DiskFolder => Path.Combine(global::Android.App.StandInPhone.CacheDirectory, "image_manager_disk_cache");

        static string Md5(string key)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(key)).Select(b => b.ToString("x2")));
        }

        // The cache key of a source (null: not cached, e.g. a stream).
        internal static string KeyOf(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case StreamImageSource stream when stream.Description.StartsWith("resource:", StringComparison.Ordinal): return stream.Description;
                default: return null;
            }
        }

        // Loads the source; throws when it cannot be read or is not an image.
        internal static async Task<ImageInformation> LoadAsync(ImageSource source, CancellationToken token)
        {
            var key = KeyOf(source);
            if (key != null)
                lock (gate)
                    if (memory.TryGetValue(key, out var cached)) return cached;
            byte[] bytes;
            switch (source)
            {
                case FileImageSource file:
                    if (string.IsNullOrEmpty(file.File) || !File.Exists(file.File))
                        throw new FileNotFoundException("No image file (and no compiled resource) named " + file.File, file.File);
                    bytes = await File.ReadAllBytesAsync(file.File, token).ConfigureAwait(false);
                    break;
                case UriImageSource uri:
                    bytes = await DownloadAsync(uri.Uri, key, token).ConfigureAwait(false);
                    break;
                case StreamImageSource stream:
                    using (var s = await stream.Stream(token).ConfigureAwait(false) ?? throw new InvalidOperationException("The image stream is null"))
                    using (var copy = new MemoryStream())
                    {
                        await s.CopyToAsync(copy, token).ConfigureAwait(false);
                        bytes = copy.ToArray();
                    }
                    break;
                default:
                    throw new NotSupportedException("Unsupported image source: " + source);
            }
            ImageInformation information;
            using (var codec = SKCodec.Create(new MemoryStream(bytes)))
            {
                if (codec == null) throw new InvalidDataException("Not an image: " + (key ?? source.ToString()));
                information = new ImageInformation(key ?? source.ToString(), codec.Info.Width, codec.Info.Height);
            }
            if (key != null)
                lock (gate) memory[key] = information;
            return information;
        }

        static async Task<byte[]> DownloadAsync(Uri uri, string key, CancellationToken token)
        {
            var cached = Path.Combine(DiskFolder, Md5(key));
            if (File.Exists(cached)) return await File.ReadAllBytesAsync(cached, token).ConfigureAwait(false);
            if (!global::Android.App.StandInPhone.Network) throw new HttpRequestException("No network connection");
            var bytes = await http.GetByteArrayAsync(uri, token).ConfigureAwait(false);
            Directory.CreateDirectory(DiskFolder);
            await File.WriteAllBytesAsync(cached, bytes, token).ConfigureAwait(false);
            return bytes;
        }

        // Drops the entry from the memory cache (with removeSimilar, also entries whose key starts with it)
        // and/or from the disk cache.
        internal static Task InvalidateAsync(string key, CacheType cacheType, bool removeSimilar)
        {
            if (key == null || cacheType == CacheType.None) return Task.CompletedTask;
            if (cacheType == CacheType.Memory || cacheType == CacheType.All)
                lock (gate)
                {
                    memory.Remove(key);
                    if (removeSimilar)
                        foreach (var similar in memory.Keys.Where(k => k.StartsWith(key, StringComparison.Ordinal)).ToList()) memory.Remove(similar);
                }
            if (cacheType == CacheType.Disk || cacheType == CacheType.All)
            {
                var file = Path.Combine(DiskFolder, Md5(key));
                if (File.Exists(file)) File.Delete(file);
            }
            return Task.CompletedTask;
        }

        internal static void Reset()
        {
            lock (gate) memory.Clear();
        }
    }
}

namespace FFImageLoading.Forms
{
    public class CachedImage : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CachedImage), null,
            propertyChanged: (b, o, n) => ((CachedImage)b).Reload());
        public static readonly BindableProperty ErrorPlaceholderProperty = BindableProperty.Create(nameof(ErrorPlaceholder), typeof(ImageSource), typeof(CachedImage), null);
        public static readonly BindableProperty LoadingPlaceholderProperty = BindableProperty.Create(nameof(LoadingPlaceholder), typeof(ImageSource), typeof(CachedImage), null);
        public static readonly BindableProperty DownsampleToViewSizeProperty = BindableProperty.Create(nameof(DownsampleToViewSize), typeof(bool), typeof(CachedImage), false);
        public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(CachedImage), Aspect.AspectFit);

        CancellationTokenSource loading;

        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public ImageSource ErrorPlaceholder { get => (ImageSource)GetValue(ErrorPlaceholderProperty); set => SetValue(ErrorPlaceholderProperty, value); }
        public ImageSource LoadingPlaceholder { get => (ImageSource)GetValue(LoadingPlaceholderProperty); set => SetValue(LoadingPlaceholderProperty, value); }
        public bool DownsampleToViewSize { get => (bool)GetValue(DownsampleToViewSizeProperty); set => SetValue(DownsampleToViewSizeProperty, value); }
        public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }

        internal enum LoadState { None, Loading, Success, Error }

        // Where loading the source stands, what was loaded, and why it failed.
        internal LoadState State { get; private set; }
        internal ImageInformation Loaded { get; private set; }
        internal Exception LoadError { get; private set; }

        // What the view shows: the loaded source, else the loading or error placeholder.
        internal ImageSource Shown => State == LoadState.Success ? Source : State == LoadState.Loading ? LoadingPlaceholder : State == LoadState.Error ? ErrorPlaceholder : null;

        // Drops the source's entries from the image caches (the next load reads it again).
        public static Task InvalidateCache(ImageSource source, CacheType cacheType, bool removeSimilar = false)
            => ImageService.InvalidateAsync(ImageService.KeyOf(source), cacheType, removeSimilar);

        async void Reload()
        {
            loading?.Cancel();
            var source = Source;
            Loaded = null;
            LoadError = null;
            if (source == null || source.IsEmpty)
            {
                State = LoadState.None;
                return;
            }
            var cancel = loading = new CancellationTokenSource();
            State = LoadState.Loading;
            try
            {
                var information = await ImageService.LoadAsync(source, cancel.Token);
                if (cancel.IsCancellationRequested) return;
                Loaded = information;
                State = LoadState.Success;
            }
            catch (Exception e)
            {
                if (cancel.IsCancellationRequested) return;
                LoadError = e;
                State = LoadState.Error;
            }
        }
    }
}

namespace FFImageLoading.Forms.Platform
{
    public class CachedImageRenderer
    {
        internal static bool Initialized { get; private set; }
        internal static bool FastRenderer { get; private set; }
        internal static bool HandlesImageViews { get; private set; }

        // Links the renderer of CachedImage into the app (fast renderer or not).
        public static void Init(bool? enableFastRenderer)
        {
            Initialized = true;
            FastRenderer = enableFastRenderer ?? false;
        }

        // Makes Xamarin.Forms' own Image views load through FFImageLoading too.
        public static void InitImageViewHandler() => HandlesImageViews = true;
    }
}
