// Stand-in for Plugin.Media (Xam.Plugin.Media) on Android: the camera takes, and the gallery picks, the photos
// handed to the phone (none handed = the user cancelled). Photos are copied where the plugin puts them on
// Android, and re-encoded with SkiaSharp only where the plugin would change them (size, rotation, JPEG).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media.Abstractions
{
    public enum CameraDevice
    {
        Rear = 0,
        Front = 1,
    }

    // Small, Medium and Large are 25, 50 and 75 percent of the photo's size.
    public enum PhotoSize
    {
        Small = 0,
        Medium = 1,
        Large = 2,
        Full = 3,
    }

    public class StoreCameraMediaOptions
    {
        // The folder under the app's Pictures folder (relative) and the file name (".jpg" if none given).
        public string Directory { get; set; }
        public string Name { get; set; }
        public CameraDevice DefaultCamera { get; set; } = CameraDevice.Rear;
        public bool AllowCropping { get; set; }
        public bool SaveMetaData { get; set; } = true;
        // Also save the photo in the phone's public album (<data folder>/Pictures/<Directory>).
        public bool SaveToAlbum { get; set; }
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        // Rotate the photo upright as its EXIF orientation says.
        public bool RotateImage { get; set; } = true;
    }

    public sealed class MediaFile : IDisposable
    {
        readonly Func<Stream> streamGetter;
        bool disposed;

        public MediaFile(string path, Func<Stream> streamGetter)
        {
            Path = path;
            this.streamGetter = streamGetter;
        }

        public string Path
        {
            get
            {
                if (disposed) throw new ObjectDisposedException(null);
                return path;
            }
            private set => path = value;
        }
        string path;

        // A new stream of the photo file on each call.
        public Stream GetStream()
        {
            if (disposed) throw new ObjectDisposedException(null);
            return streamGetter();
        }

        // The photo turned upright as its EXIF orientation says (as it must be for other apps and uploads).
        public Stream GetStreamWithImageRotatedForExternalStorage()
        {
            if (disposed) throw new ObjectDisposedException(null);
            byte[] photo;
            using (var stream = streamGetter())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                photo = copy.ToArray();
            }
            return PhotoProcessing.RotateUpright(photo) ?? new MemoryStream(photo, writable: false);
        }

        public void Dispose() => disposed = true;
    }

    public interface IMedia
    {
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default);
        Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null, CancellationToken token = default);
    }

    // Photo edits the plugin makes on Android (SkiaSharp standing in for Android's Bitmap).
    internal static class PhotoProcessing
    {
        // Resizes (percent of the size), turns upright (EXIF) and/or re-encodes the file as JPEG, in place,
        // only where one of these changes it.
        internal static void Process(string file, PhotoSize size, bool rotate, bool jpeg)
        {
            int percent = size == PhotoSize.Small ? 25 : size == PhotoSize.Medium ? 50 : size == PhotoSize.Large ? 75 : 100;
            SKBitmap bitmap;
            SKEncodedImageFormat format;
            using (var input = File.OpenRead(file))
            using (var codec = SKCodec.Create(input))
            {
                if (codec == null) return; // not a photo: left as it is
                format = codec.EncodedFormat;
                bool turn = rotate && codec.EncodedOrigin != SKEncodedOrigin.TopLeft;
                bool recode = jpeg && format != SKEncodedImageFormat.Jpeg;
                if (!turn && percent == 100 && !recode) return;
                bitmap = SKBitmap.Decode(codec);
                if (bitmap == null) return;
                if (turn) bitmap = Upright(bitmap, codec.EncodedOrigin);
            }
            using (bitmap)
            {
                var result = bitmap;
                if (percent < 100)
                {
                    var info = new SKImageInfo(Math.Max(1, bitmap.Width * percent / 100), Math.Max(1, bitmap.Height * percent / 100), bitmap.ColorType, bitmap.AlphaType);
                    result = bitmap.Resize(info, SKFilterQuality.High);
                }
                var outFormat = !jpeg && format == SKEncodedImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
                using (var image = SKImage.FromBitmap(result))
                using (var data = image.Encode(outFormat, 100))
                using (var output = File.Create(file))
                    data.SaveTo(output);
                if (result != bitmap) result.Dispose();
            }
        }

        // A JPEG of the photo turned upright, or null when it is upright already (or not a photo).
        internal static Stream RotateUpright(byte[] photo)
        {
            using (var codec = SKCodec.Create(new MemoryStream(photo)))
            {
                if (codec == null || codec.EncodedOrigin == SKEncodedOrigin.TopLeft) return null;
                using (var decoded = SKBitmap.Decode(codec))
                using (var upright = Upright(decoded.Copy(), codec.EncodedOrigin))
                using (var image = SKImage.FromBitmap(upright))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 100))
                    return new MemoryStream(data.ToArray());
            }
        }

        // Draws the bitmap as its EXIF origin says it is to be seen (disposes the source).
        static SKBitmap Upright(SKBitmap source, SKEncodedOrigin origin)
        {
            bool swap = origin == SKEncodedOrigin.LeftTop || origin == SKEncodedOrigin.RightTop || origin == SKEncodedOrigin.RightBottom || origin == SKEncodedOrigin.LeftBottom;
            int w = swap ? source.Height : source.Width, h = swap ? source.Width : source.Height;
            SKMatrix m;
            switch (origin)
            {
                case SKEncodedOrigin.TopRight: m = new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1); break;
                case SKEncodedOrigin.BottomRight: m = new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1); break;
                case SKEncodedOrigin.BottomLeft: m = new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1); break;
                case SKEncodedOrigin.LeftTop: m = new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1); break;
                case SKEncodedOrigin.RightTop: m = new SKMatrix(0, -1, w, 1, 0, 0, 0, 0, 1); break;
                case SKEncodedOrigin.RightBottom: m = new SKMatrix(0, -1, w, -1, 0, h, 0, 0, 1); break;
                case SKEncodedOrigin.LeftBottom: m = new SKMatrix(0, 1, 0, -1, 0, h, 0, 0, 1); break;
                default: return source;
            }
            var target = new SKBitmap(w, h, source.ColorType, source.AlphaType);
            using (var canvas = new SKCanvas(target))
            {
                canvas.SetMatrix(m);
                canvas.DrawBitmap(source, 0, 0);
            }
            source.Dispose();
            return target;
        }

        // Folder/name, with "_1", "_2"... added while the name is taken (the plugin's GetUniquePath).
        internal static string UniquePath(string folder, string name)
        {
            var ext = Path.GetExtension(name);
            if (ext == string.Empty) ext = ".jpg";
            var stem = Path.GetFileNameWithoutExtension(name);
            var candidate = stem + ext;
            for (int i = 1; File.Exists(Path.Combine(folder, candidate)); i++) candidate = stem + "_" + i + ext;
            return Path.Combine(folder, candidate);
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        static readonly IMedia current = new MediaImplementation();

        public static IMedia Current => current;

        sealed class MediaImplementation : IMedia
        {
            // The camera app: takes the next photo handed to the phone; the plugin saves it as a JPEG at
            // <files>/Pictures/<Directory>/<Name or IMG_yyyyMMdd_HHmmss.jpg>.
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
            {
                if (options == null) throw new ArgumentNullException(nameof(options));
                if (options.Directory != null && Path.IsPathRooted(options.Directory))
                    throw new ArgumentException("options.Directory must be a relative path", nameof(options));
                var file = StandInPhone.WhileCovered(() =>
                {
                    var handed = StandInPhone.TakeHandedPhoto();
                    if (handed == null)
                    {
                        StandInPhone.Report("Camera: cancelled (no photo handed to the phone)");
                        return null;
                    }
                    var folder = Path.Combine(StandInPhone.ExternalFilesDirectory, "Pictures", options.Directory ?? "");
                    Directory.CreateDirectory(folder);
                    var name = string.IsNullOrWhiteSpace(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
                    var path = PhotoProcessing.UniquePath(folder, name);
                    File.Copy(handed, path);
                    PhotoProcessing.Process(path, PhotoSize.Full, rotate: true, jpeg: true);
                    var details = new List<string> { "saved as " + path };
                    if (options.SaveToAlbum)
                    {
                        var album = Path.Combine(StandInPhone.PublicPicturesDirectory, options.Directory ?? "");
                        Directory.CreateDirectory(album);
                        var albumPath = PhotoProcessing.UniquePath(album, Path.GetFileName(path));
                        File.Copy(path, albumPath);
                        details.Add("saved to the album as " + albumPath);
                    }
                    StandInPhone.Report("Camera: took photo " + handed, details.ToArray());
                    return path;
                });
                return Task.FromResult(file == null ? null : new MediaFile(file, () => File.OpenRead(file)));
            }

            public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default)
            {
                options = options ?? new PickMediaOptions();
                var files = StandInPhone.WhileCovered(() =>
                {
                    var handed = StandInPhone.TakeHandedPhoto();
                    return handed == null ? new List<string>() : new List<string> { handed };
                });
                return Task.FromResult(Picked(files, options).FirstOrDefault());
            }

            public Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null, CancellationToken token = default)
            {
                options = options ?? new PickMediaOptions();
                var files = StandInPhone.WhileCovered(StandInPhone.TakeAllHandedPhotos);
                var picked = Picked(files, options);
                return Task.FromResult(picked.Count == 0 ? null : picked);
            }

            // The gallery: the photos are copied (as the plugin copies picked content) into the cache folder.
            static List<MediaFile> Picked(List<string> handed, PickMediaOptions options)
            {
                if (handed.Count == 0)
                {
                    StandInPhone.Report("Gallery: cancelled (no photo handed to the phone)");
                    return new List<MediaFile>();
                }
                var folder = Path.Combine(StandInPhone.CacheDirectory, "Media");
                Directory.CreateDirectory(folder);
                var result = new List<MediaFile>();
                foreach (var photo in handed)
                {
                    var path = PhotoProcessing.UniquePath(folder, Path.GetFileName(photo));
                    File.Copy(photo, path);
                    PhotoProcessing.Process(path, options.PhotoSize, options.RotateImage, jpeg: false);
                    StandInPhone.Report("Gallery: picked photo " + photo, "copied to " + path);
                    result.Add(new MediaFile(path, () => File.OpenRead(path)));
                }
                return result;
            }
        }
    }
}
