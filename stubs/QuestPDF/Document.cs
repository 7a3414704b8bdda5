// Plain stand-in for the QuestPDF layout engine (not served): the document, its pagination, a PDF through PDFsharp and PNG pages through SkiaSharp.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocument
    {
        private readonly Action<IDocumentContainer> _handler;
        private Document(Action<IDocumentContainer> handler) => _handler = handler;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public void Compose(IDocumentContainer container) => _handler(container);
    }

    public static class GenerateExtensions
    {
        public static byte[] GeneratePdf(this IDocument document) => Renderer.Pdf(Paginator.Pages(document));

        public static void GeneratePdf(this IDocument document, Stream stream) => stream.Write(document.GeneratePdf());

        public static void GeneratePdf(this IDocument document, string filePath) => File.WriteAllBytes(filePath, document.GeneratePdf());

        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings? settings = null) =>
            Renderer.Images(Paginator.Pages(document), settings ?? new ImageGenerationSettings());
    }
}

namespace QuestPDF.Elements
{
    using QuestPDF.Fluent;

    internal sealed record PlacedPage(float Width, float Height, List<Draw> Draws);

    internal static class Paginator
    {
        private static readonly TextStyle Base = new() { Size = 12, Color = "#000000" };

        private sealed class Pages_ : IDocumentContainer
        {
            public readonly List<PageDescriptor> Sets = new();
            public void Page(Action<PageDescriptor> handler)
            {
                var page = new PageDescriptor();
                handler(page);
                Sets.Add(page);
            }
        }

        public static List<PlacedPage> Pages(IDocument document)
        {
            var container = new Pages_();
            document.Compose(container);
            var result = new List<PlacedPage>();
            foreach (var set in container.Sets)
            {
                var style = set.Style.Over(Base);
                var width = set.PageSize.Width - set.MarginLeft - set.MarginRight;
                var content = set.ContentSlot.Layout(new LayoutContext(-1), width, style);
                int next = 0, index = 0;
                do
                {
                    var page = new PlacedPage(set.PageSize.Width, set.PageSize.Height, new());
                    var header = set.HeaderSlot.Layout(new LayoutContext(index), width, style);
                    var footer = set.FooterSlot.Layout(new LayoutContext(index), width, style);
                    var footerHeight = footer.Sum(l => l.Height);
                    var y = Place(page, header, set.MarginLeft, set.MarginTop);
                    var bottom = set.PageSize.Height - set.MarginBottom - footerHeight;
                    var placed = 0;
                    for (; next < content.Count; next++)
                    {
                        var line = content[next];
                        if (line.Break) { if (placed > 0) { next++; break; } continue; }
                        var need = Math.Max(line.Height, line.Keep);
                        // A line is still placed when the page holds nothing yet, so content
                        // taller than the free space runs past the bottom margin into the footer
                        // area; QuestPDF instead stops with a layout exception when an element can
                        // never fit.
                        if (placed > 0 && y + need > bottom) break;
                        y = Place(page, new() { line }, set.MarginLeft, y);
                        placed++;
                    }
                    Place(page, footer, set.MarginLeft, bottom);
                    var foreground = set.ForegroundSlot.Layout(new LayoutContext(index), width, style);
                    // The foreground is centred vertically on the full page height and shifted
                    // only by the left margin; QuestPDF does not centre the foreground unless its
                    // own content asks for middle alignment.
                    Place(page, foreground, set.MarginLeft, (set.PageSize.Height - foreground.Sum(l => l.Height)) / 2);
                    result.Add(page);
                    index++;
                } while (next < content.Count);
            }
            return result;
        }

        private static float Place(PlacedPage page, List<Line> lines, float x, float y)
        {
            foreach (var line in lines)
            {
                foreach (var d in line.Draws) page.Draws.Add(d with { X = d.X + x, Y = d.Y + y });
                y += line.Height;
            }
            return y;
        }
    }

    internal static class Renderer
    {
        private static string Fill(string text, int page, int total) =>
            text.Replace(TextElement.PageMark, page.ToString(CultureInfo.InvariantCulture))
                .Replace(TextElement.TotalMark, total.ToString(CultureInfo.InvariantCulture));

        private static (byte A, byte R, byte G, byte B) Argb(string? color)
        {
            var hex = (color ?? "#000000").TrimStart('#');
            if (hex.Length == 6) hex = "FF" + hex;
            // A colour string that is not six or eight hex digits, including the short three-digit
            // form, is drawn as opaque black here instead of being rejected as QuestPDF rejects a
            // malformed colour.
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) v = 0xFF000000;
            return ((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public static byte[] Pdf(List<PlacedPage> pages)
        {
            Fonts.UseForPdf();
            using var pdf = new PdfDocument();
            for (int i = 0; i < pages.Count; i++)
            {
                var p = pdf.AddPage();
                p.Width = XUnit.FromPoint(pages[i].Width);
                p.Height = XUnit.FromPoint(pages[i].Height);
                using var g = XGraphics.FromPdfPage(p);
                foreach (var d in pages[i].Draws)
                {
                    switch (d)
                    {
                        case RectDraw r:
                            g.DrawRectangle(new XSolidBrush(XColor(r.Color)), r.X, r.Y, r.W, r.H);
                            break;
                        case RuleDraw r:
                            g.DrawLine(new XPen(XColor(r.Color), r.Thickness), r.X, r.Y, r.X + r.W, r.Y);
                            break;
                        case ImageDraw im:
                            using (var stream = new MemoryStream(Png(im.Data)))
                            using (var image = XImage.FromStream(stream))
                                g.DrawImage(image, im.X, im.Y, im.W, im.H);
                            break;
                        case TextDraw t:
                            var font = new XFont(Fonts.Family, t.Style.FontSize,
                                t.Style.Heavy ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                            g.DrawString(Fill(t.Text, i + 1, pages.Count), font, new XSolidBrush(XColor(t.Style.Color)),
                                new XPoint(t.X, t.Y + t.Style.FontSize * 0.9));
                            break;
                    }
                }
            }
            using var output = new MemoryStream();
            pdf.Save(output);
            return output.ToArray();
        }

        private static XColor XColor(string? color)
        {
            var (a, r, g, b) = Argb(color);
            return PdfSharp.Drawing.XColor.FromArgb(a, r, g, b);
        }

        /// <summary>Images go into the PDF as PNG, whatever format they came in.</summary>
        private static byte[] Png(byte[] data)
        {
            using var bitmap = SKBitmap.Decode(data);
            using var image = SKImage.FromBitmap(bitmap);
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }

        public static IEnumerable<byte[]> Images(List<PlacedPage> pages, ImageGenerationSettings settings)
        {
            var scale = settings.RasterDpi / 72f;
            var format = settings.ImageFormat switch
            {
                ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                ImageFormat.Webp => SKEncodedImageFormat.Webp,
                _ => SKEncodedImageFormat.Png,
            };
            var result = new List<byte[]>();
            for (int i = 0; i < pages.Count; i++)
            {
                using var bitmap = new SKBitmap((int)Math.Ceiling(pages[i].Width * scale), (int)Math.Ceiling(pages[i].Height * scale));
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.White);
                    canvas.Scale(scale);
                    foreach (var d in pages[i].Draws) DrawSkia(canvas, d, i + 1, pages.Count);
                }
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(format, settings.ImageCompressionQuality);
                result.Add(data.ToArray());
            }
            return result;
        }

        private static void DrawSkia(SKCanvas canvas, Draw d, int page, int total)
        {
            using var paint = new SKPaint { IsAntialias = true };
            switch (d)
            {
                case RectDraw r:
                    paint.Color = SkColor(r.Color);
                    canvas.DrawRect(SKRect.Create(r.X, r.Y, r.W, r.H), paint);
                    break;
                case RuleDraw r:
                    paint.Color = SkColor(r.Color);
                    paint.StrokeWidth = r.Thickness;
                    canvas.DrawLine(r.X, r.Y, r.X + r.W, r.Y, paint);
                    break;
                case ImageDraw im:
                    using (var bitmap = SKBitmap.Decode(im.Data))
                        canvas.DrawImage(SKImage.FromBitmap(bitmap), SKRect.Create(im.X, im.Y, im.W, im.H), new SKSamplingOptions(SKFilterMode.Linear), paint);
                    break;
                case TextDraw t:
                    paint.Color = SkColor(t.Style.Color);
                    using (var font = new SKFont(Fonts.Typeface(t.Style.Heavy), t.Style.FontSize))
                        canvas.DrawText(Fill(t.Text, page, total), t.X, t.Y + t.Style.FontSize * 0.9f, SKTextAlign.Left, font, paint);
                    break;
            }
        }

        private static SKColor SkColor(string? color)
        {
            var (a, r, g, b) = Argb(color);
            return new SKColor(r, g, b, a);
        }
    }

    /// <summary>
    /// One sans-serif face (regular and bold) found among the machine's fonts serves every family
    /// the documents name, in the PDF and in the page images.
    /// </summary>
    internal static class Fonts
    {
        public const string Family = "StandIn Sans";
        private static readonly object Gate = new();
        private static readonly Lazy<(string Regular, string Bold)> Files = new(Find);
        private static SKTypeface? _regular, _bold;

        private static readonly string[][] Candidates =
        {
            new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf" },
            new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf" },
            new[] { "arial.ttf", "arialbd.ttf" },
            new[] { "tahoma.ttf", "tahomabd.ttf" },
        };

        private static (string, string) Find()
        {
            var roots = new[]
            {
                Environment.GetEnvironmentVariable("QUESTPDF_STANDIN_FONTS"),
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts", "/usr/local/share/fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
                "/Library/Fonts", "/System/Library/Fonts",
            }.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).ToList();
            var all = roots.SelectMany(r => Directory.EnumerateFiles(r!, "*.ttf", SearchOption.AllDirectories)).ToList();
            foreach (var pair in Candidates)
            {
                var regular = all.FirstOrDefault(f => Path.GetFileName(f).Equals(pair[0], StringComparison.OrdinalIgnoreCase));
                if (regular is null) continue;
                var bold = all.FirstOrDefault(f => Path.GetFileName(f).Equals(pair[1], StringComparison.OrdinalIgnoreCase));
                return (regular, bold ?? regular);
            }
            var any = all.FirstOrDefault()
                ?? throw new InvalidOperationException("No TrueType font found (install fonts-dejavu-core or set QUESTPDF_STANDIN_FONTS).");
            return (any, any);
        }

        public static void UseForPdf()
        {
            lock (Gate)
            {
                if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new Resolver();
            }
        }

        public static SKTypeface Typeface(bool bold)
        {
            lock (Gate)
            {
                return bold
                    ? _bold ??= SKTypeface.FromFile(Files.Value.Bold) ?? SKTypeface.Default
                    : _regular ??= SKTypeface.FromFile(Files.Value.Regular) ?? SKTypeface.Default;
            }
        }

        private sealed class Resolver : IFontResolver
        {
            public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
                new(isBold ? "standin-bold" : "standin-regular");

            public byte[]? GetFont(string faceName) =>
                File.ReadAllBytes(faceName == "standin-bold" ? Files.Value.Bold : Files.Value.Regular);
        }
    }
}
