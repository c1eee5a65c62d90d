// Stand-in for the company's web API: the PDFs it hands out (forms, RFIs, policies, seeded documents),
// rendered with PdfSharpCore as plain text pages: a title and lines.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;

namespace PrileLix.Server;

public static class Pdf
{
    static readonly object FontGate = new();

    public static byte[] Render(string title, IEnumerable<string> lines)
    {
        lock (FontGate)
        {
            if (GlobalFontSettings.FontResolver is not SystemFontResolver)
                GlobalFontSettings.FontResolver = new SystemFontResolver();

            var doc = new PdfDocument();
            doc.Info.Title = title;
            var titleFont = new XFont("Sans", 16, XFontStyle.Bold);
            var font = new XFont("Sans", 10, XFontStyle.Regular);
            const double margin = 50;

            PdfPage page = null;
            XGraphics gfx = null;
            double y = 0, width = 0;
            void NewPage()
            {
                gfx?.Dispose();
                page = doc.AddPage();
                gfx = XGraphics.FromPdfPage(page);
                width = page.Width.Point - 2 * margin;
                y = margin;
            }

            NewPage();
            gfx.DrawString(title, titleFont, XBrushes.Black, new XRect(margin, y, width, 20), XStringFormats.TopLeft);
            y += 30;
            foreach (string line in lines.SelectMany(l => Wrap(gfx, font, l ?? "", width)))
            {
                if (y > page.Height.Point - margin) NewPage();
                gfx.DrawString(line, font, XBrushes.Black, new XRect(margin, y, width, 14), XStringFormats.TopLeft);
                y += 14;
            }
            gfx.Dispose();

            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }
    }

    static IEnumerable<string> Wrap(XGraphics gfx, XFont font, string text, double width)
    {
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            string current = "";
            foreach (string word in paragraph.Split(' '))
            {
                string next = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && gfx.MeasureString(next, font).Width > width)
                {
                    yield return current;
                    current = word;
                }
                else current = next;
            }
            yield return current;
        }
    }

    /// <summary>Every font request is served by one TrueType font found on this machine (regular and bold).</summary>
    sealed class SystemFontResolver : IFontResolver
    {
        static readonly string[] Dirs =
        {
            "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/fonts"),
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        };
        readonly string regular, bold;

        public SystemFontResolver()
        {
            var all = Dirs.Where(d => d.Length > 0 && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories)).ToList();
            string Find(params string[] names) =>
                names.Select(n => all.FirstOrDefault(f => Path.GetFileName(f).Equals(n, StringComparison.OrdinalIgnoreCase)))
                     .FirstOrDefault(f => f != null);
            regular = Find("DejaVuSans.ttf", "LiberationSans-Regular.ttf", "Arial.ttf", "arial.ttf") ?? all.FirstOrDefault()
                      ?? throw new InvalidOperationException("No TrueType font (*.ttf) found on this machine to render PDFs with");
            bold = Find("DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "Arial Bold.ttf", "arialbd.ttf");
        }

        public string DefaultFontName => "Sans";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            isBold && bold != null ? new FontResolverInfo("bold") : new FontResolverInfo("regular", isBold, isItalic);

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName == "bold" ? bold : regular);
    }
}
