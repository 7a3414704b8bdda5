using System.Drawing;
using System.Drawing.Imaging;
using QRCoder;
using FastReport;
using FastReport.Export.Image;
using RetailPOS.Domain.Branding;
using RetailPOS.Reporting.Designs;

namespace RetailPOS.Reporting.Templates;

/// <summary>
/// Produces the receipt as a pure black-and-white raster, built from the FastReport
/// thermal templates shipped with the app (<c>Templates/FastReport/*.frx</c>) or from a
/// <see cref="ThermalDesign"/>.
/// </summary>
public static class ThermalReceiptBuilder
{
    public const string EnglishTemplateFileName = "ThermalInvoice80mm.frx";
    public const string UrduTemplateFileName = "ThermalInvoice80mm_Urdu.frx";
    public const string ArabicTemplateFileName = "ThermalInvoice80mm_Arabic.frx";

    /// <summary>The receipt raster is exported at 300 dpi.</summary>
    private const int Dpi = 300;

    /// <param name="templateFileName">One of the <c>*.frx</c> constants above.</param>
    public static Bitmap BuildReceiptImage(string templateFileName, ThermalInvoiceHeaderDto header, IReadOnlyList<ThermalInvoiceLineDto> lines, byte[]? logoBytes, string? zatcaQrBase64 = null)
    {
        // Templates ship next to the installed binaries (Templates\FastReport).
        var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "FastReport", templateFileName);
        // Fail fast with the full path: FastReport would otherwise raise a less specific error
        // from Load.
        if (!File.Exists(templatePath))
            throw new FileNotFoundException($"Report template not found: {templatePath}. Expected next to the installed app under Templates\\FastReport\\.", templatePath);

        // The report is disposed on every path, including when rendering throws; the returned
        // bitmap holds no reference to it.
        using var report = new FastReport.Report();
        report.Load(templatePath);
        ReportBranding.Apply(report);
        // The header is wrapped in a one-item list so the template can bind it as a data source of
        // exactly one row.
        report.RegisterData(new List<ThermalInvoiceHeaderDto> { header }, "Header");
        report.RegisterData(lines.ToList(), "Lines");

        // The logo is optional: keep the band visible only when there is an actual image to show;
        // otherwise hide it so an empty picture never prints.
        var logoPicture = report.FindObject("picLogo") as PictureObject;
        if (logoBytes is { Length: > 0 } && logoPicture is not null)
        {
            // The stream and decoded image are disposed here, so a standalone Bitmap copy is what
            // the picture object keeps.
            using var ms = new MemoryStream(logoBytes);
            using var image = System.Drawing.Image.FromStream(ms);
            logoPicture.Image = new Bitmap(image);
        }
        else if (report.FindObject("LogoBand") is BandBase logoBand)
        {
            // Reached when there is no logo or when the template has no picLogo; a template
            // without a LogoBand leaves the band as designed.
            logoBand.Visible = false;
        }

        // Same treatment for the ZATCA QR: the TLV (base64) encoded as a PNG bound to the
        // report's `picZatcaQr`. Null/empty TLV → band hidden.
        var zatcaPicture = report.FindObject("picZatcaQr") as PictureObject;
        if (!string.IsNullOrWhiteSpace(zatcaQrBase64) && zatcaPicture is not null)
        {
            // Error correction level M, 10 pixels per module.
            using var generator = new QRCodeGenerator();
            // The base64 TLV text itself is the QR payload; it is not decoded first.
            using var qrData = generator.CreateQrCode(zatcaQrBase64!, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(qrData);
            // 10 pixels per module means a 25-module code comes out 250 px wide before quiet-zone
            // margins.
            using var qrStream = new MemoryStream(png.GetGraphic(10));
            using var qrImage = System.Drawing.Image.FromStream(qrStream);
            zatcaPicture.Image = new Bitmap(qrImage);
        }
        else if (report.FindObject("ZatcaQrBand") is BandBase zatcaBand)
        {
            // Hidden likewise when the template lacks picZatcaQr, so an unbound picture never
            // prints.
            zatcaBand.Visible = false;
        }

        return RenderToImage(report);
    }

    /// <summary>
    /// Design-driven receipt image: the report is generated from the <see cref="ThermalDesign"/> in the
    /// given <paramref name="language"/> instead of a supplied .frx template (<see cref="BuildReceiptImage(string,
    /// ThermalInvoiceHeaderDto, IReadOnlyList{ThermalInvoiceLineDto}, byte[]?, string?)"/>).
    /// </summary>
    public static Bitmap BuildReceiptImage(ThermalDesign design, ThermalLanguage language,
        ThermalInvoiceHeaderDto header, IReadOnlyList<ThermalInvoiceLineDto> lines,
        byte[]? logoBytes, string? zatcaQrBase64 = null)
    {
        using var report = ThermalReportGenerator.Build(design, header, lines, language, logoBytes, zatcaQrBase64);
        return RenderToImage(report);
    }

    /// <summary>
    /// The shared tail of every thermal image build: demo watermark, FastReport prepare, PNG export,
    /// bottom trim and optional binarization. Returns a bottom-trimmed bitmap.
    /// </summary>
    public static Bitmap RenderToImage(FastReport.Report report, bool binarize = true)
    {
        // The watermark is applied before Prepare so it is part of the prepared pages.
        DemoWatermark.ApplyToThermal(report);
        report.Prepare();

        // No SeparateFiles: export WITHOUT the numeric page suffix, writing the single PNG to exactly
        // this path.
        var printTemp = Path.Combine(AppBrand.TempFolder, "ReceiptPrint");
        Directory.CreateDirectory(printTemp);
        // Clears leftovers in the shared folder before adding a new file, so aborted runs do not
        // pile up.
        TempFileSweeper.SweepOnce(printTemp);
        // A fresh GUID stem keeps concurrent renders from writing to the same file.
        var stem = Guid.NewGuid().ToString("N");
        var pngPath = Path.Combine(printTemp, stem + ".png");
        try
        {
            var export = new ImageExport { ImageFormat = ImageExportFormat.Png, Resolution = Dpi, SeparateFiles = false };
            using (export)
                report.Export(export, pngPath);
        }
        catch
        {
            // A partly written PNG is removed before the export error propagates.
            TempFileSweeper.TryDelete(pngPath);
            throw;
        }
        // Export can return without writing anything, so the file's existence is the success
        // check.
        if (!File.Exists(pngPath))
            throw new InvalidOperationException("FastReport produced no output for the thermal receipt template.");

        try
        {
            // The Bitmap locks the PNG file while open; it is disposed before the finally deletes
            // the file.
            using var full = new Bitmap(pngPath);
            // Trim only the bottom — the roll feeds top-down, so cutting from the top would clip
            // the first row of content instead.
            var trimmed = TrimBlankBottom(full);
            try
            {
                if (binarize)
                    Binarize(trimmed);
                return trimmed;
            }
            catch
            {
                // The caller only takes ownership on success, so the cropped copy is freed if
                // binarization fails.
                trimmed.Dispose();
                throw;
            }
        }
        finally
        {
            // Runs after the source bitmap is disposed, so the file is no longer locked.
            TempFileSweeper.TryDelete(pngPath);
        }
    }

    /// <summary>
    /// Force every pixel to pure #000 or pure #FFF via a luminance threshold. Resizing during
    /// template export otherwise leaves grey pixels.
    /// </summary>
    private static unsafe void Binarize(Bitmap bmp, byte threshold = 200)
    {
        // LockBits in 32bpp ARGB converts as needed, so the 4-byte stride math below holds for any
        // source format.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < bmp.Height; y++)
            {
                var row = (byte*)data.Scan0 + y * data.Stride;
                for (var x = 0; x < bmp.Width; x++)
                {
                    var i = x * 4;                              // BGRA
                    // Rec. 601 weights on the B, G, R bytes: pure red 255 gives 0.299 × 255 ≈ 76,
                    // below 200, so it prints black.
                    var lum = 0.299 * row[i + 2] + 0.587 * row[i + 1] + 0.114 * row[i];
                    var black = lum < threshold;
                    // Alpha is left as is; only the three colour bytes are forced to 0 or 255.
                    row[i] = row[i + 1] = row[i + 2] = black ? (byte)0 : (byte)255;
                }
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// Crop off trailing blank rows (the slack FastReport leaves below the last content line), with a
    /// small fixed margin.
    /// </summary>
    private static Bitmap TrimBlankBottom(Bitmap src)
    {
        // Drawn into a known 32bpp ARGB bitmap so PixelReader can assume 4 bytes per pixel.
        using var materialized = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(materialized))
            g.DrawImage(src, 0, 0, src.Width, src.Height);

        // If no row has ink, bottom stays 0 and the crop keeps 24 rows.
        var bottom = 0; // inclusive last row containing non-white
        using (var pixels = new PixelReader(materialized))
        {
            for (var y = materialized.Height - 1; y >= 0; y--)
            {
                var hit = false;
                for (var x = 0; x < materialized.Width; x++)
                    if (pixels.Read(x, y) is { R: < 250 } or { G: < 250 } or { B: < 250 }) { hit = true; break; }
                if (hit) { bottom = y; break; }
            }
        }

        // Example: last ink on row 1000 keeps 1024 rows, capped at the source height.
        var keep = Math.Min(src.Height, bottom + 24); // ~2mm at 300dpi after the final printed line
        // At least one row, so Clone never gets a zero-height rectangle.
        var crop = new Rectangle(0, 0, src.Width, Math.Max(keep, 1));
        return materialized.Clone(crop, PixelFormat.Format32bppArgb);
    }

    private sealed class PixelReader : IDisposable
    {
        private const int BytesPerPixel = 4;
        private readonly Bitmap _bitmap;
        private readonly BitmapData _data;

        public PixelReader(Bitmap bitmap)
        {
            _bitmap = bitmap;
            _data = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
        }

        public unsafe Color Read(int x, int y)
        {
            // Stride may include row padding, so rows are addressed by Stride rather than Width ×
            // 4.
            var row = (byte*)_data.Scan0 + (y * _data.Stride);
            var offset = x * BytesPerPixel;
            // The bytes are BGRA, so index 2 is red; alpha is dropped and the colour comes back
            // opaque.
            return Color.FromArgb(row[offset + 2], row[offset + 1], row[offset]);
        }

        public void Dispose()
        {
            // Must run before the bitmap is cloned or disposed; callers keep it in a using block.
            _bitmap.UnlockBits(_data);
        }
    }
}
