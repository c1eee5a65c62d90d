// Stand-in for the company's web API: the file store (the company's S3 buckets and blob storage),
// held in memory, with signed download URLs pointing back at this server.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PrileLix.Server;

public sealed record StoredFile(byte[] Bytes, string Mime);

public sealed class FileStore
{
    readonly Dictionary<string, StoredFile> files = new(StringComparer.OrdinalIgnoreCase);
    readonly byte[] secret = RandomNumberGenerator.GetBytes(32);

    /// <summary>Stores bytes under the given GUID (a new one when empty or taken) and returns the GUID.</summary>
    public string Put(byte[] bytes, string mime, string guid = "")
    {
        if (string.IsNullOrWhiteSpace(guid) || files.ContainsKey(guid) || guid.Length > 64 || guid.Contains('/'))
            guid = Guid.NewGuid().ToString();
        files[guid] = new StoredFile(bytes, mime);
        return guid;
    }

    public StoredFile Get(string guid) => guid != null && files.TryGetValue(guid, out var f) ? f : null;

    /// <summary>Fills a file-attachment record's size, type and image dimensions from its bytes.</summary>
    public void Describe(JObject record, byte[] bytes, string mime)
    {
        record["FileSizeBytes"] = bytes.Length;
        if (J.Str(record, "MimeType").Length == 0) record["MimeType"] = mime;
        var size = Images.Size(bytes);
        if (size == null) return;
        record["Width"] = size.Value.Width;
        record["Height"] = size.Value.Height;
        record["AspectRatio"] = Math.Round((double)size.Value.Width / size.Value.Height, 4);
    }

    /// <summary>A download URL valid for a day: .../files/{guid}/{name}?KeyId=..&amp;Expires=..&amp;Signature=..
    /// (Expires second, as in S3 URLs, where the app's ParseQueryString finds it).</summary>
    public string SignedUrl(string baseUrl, string guid, string fileName)
    {
        long expires = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        string name = Uri.EscapeDataString(string.IsNullOrWhiteSpace(fileName) ? "file" : fileName);
        return $"{baseUrl}files/{guid}/{name}?KeyId=prilelix&Expires={expires}&Signature={Sign(guid, expires)}";
    }

    public bool Verify(string guid, string expires, string signature) =>
        long.TryParse(expires, out long e) && e > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(guid, e)), Encoding.ASCII.GetBytes(signature ?? ""));

    string Sign(string guid, long expires) =>
        Auth.B64Url(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(guid.ToLowerInvariant() + "\n" + expires)));

    /// <summary>A file-attachment record as the app reads it: with a fresh signed URL.</summary>
    public JObject View(JObject record, string baseUrl)
    {
        var view = (JObject)record.DeepClone();
        view["PreSignedURL"] = SignedUrl(baseUrl, J.Str(record, "S3GUID"), J.Str(record, "OriginalFilename"));
        return view;
    }

    /// <summary>Bytes from an upload string: a data URI ("data:image/jpeg;base64,... ") or ",base64"; plain base64
    /// only when asked (forms' Base64Data). Null when the string holds no file (a GUID, a URL, "img/"...).</summary>
    public static byte[] Decode(string upload, bool plain = false)
    {
        string s = (upload ?? "").Trim();
        int comma = s.IndexOf(',');
        if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma == 0) s = s[(comma + 1)..].Trim();
        else if (!plain) return null;
        try { return s.Length == 0 ? null : Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }

    public static string MimeOf(string fileName) => Path.GetExtension(fileName ?? "").ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };
}

/// <summary>Image work with ImageSharp: plain seed photos, logos, the size variants the app asks for.</summary>
public static class Images
{
    public static byte[] Solid(string hex, int width, int height, bool png = false)
    {
        using var image = new Image<Rgb24>(width, height, Color.ParseHex(hex).ToPixel<Rgb24>());
        using var ms = new MemoryStream();
        if (png) image.SaveAsPng(ms); else image.SaveAsJpeg(ms);
        return ms.ToArray();
    }

    /// <summary>The image scaled down to the given width, as JPEG (as it is when not an image or already narrower).</summary>
    public static byte[] Resize(byte[] bytes, int width)
    {
        try
        {
            using var image = Image.Load(bytes);
            if (image.Width <= width) return bytes;
            image.Mutate(x => x.Resize(width, 0));
            using var ms = new MemoryStream();
            image.SaveAsJpeg(ms);
            return ms.ToArray();
        }
        catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException) { return bytes; }
    }

    public static (int Width, int Height)? Size(byte[] bytes)
    {
        try
        {
            var info = Image.Identify(bytes);
            return info == null ? null : (info.Width, info.Height);
        }
        catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException) { return null; }
    }
}
