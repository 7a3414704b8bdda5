/*
 * Turns invoice header and line data into one bitmap per printed A4 page. BuildPages builds a
 * report from an InvoiceDesign through InvoiceDocument and InvoiceReportGenerator. If any step
 * throws, it logs a trace warning and falls back to BuildPagesFromTemplate. That fallback loads a
 * fixed .frx file, rewrites its footer, binds the data, and fills or hides the logo and QR
 * objects. Both paths end in Render, which prepares the report and copies each page out of a
 * temporary PNG. The returned bitmaps are not disposed here.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FastReport.Export.Image;
using FastReport;
using QRCoder;
using RetailPOS.Reporting.Designs;

namespace RetailPOS.Reporting.Templates;

/// <summary>
/// One invoice row as preformatted strings. Every property defaults to empty, so report bindings
/// never meet null.
/// </summary>
public class A4InvoiceLineDto
{
    public string No { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string QtyDisplay { get; set; } = "";
    public string UnitPriceDisplay { get; set; } = "";
    public string TaxableDisplay { get; set; } = "";
    public string VatPctDisplay { get; set; } = "";
    public string VatDisplay { get; set; } = "";
    public string TotalDisplay { get; set; } = "";

    /// <summary>Item barcode.</summary>
    public string Barcode { get; set; } = "";

    public string ItemCode { get; set; } = "";

    /// <summary>The quantity as a number.</summary>
    public string QtyNumber { get; set; } = "";

    /// <summary>Unit of measure.</summary>
    public string Unit { get; set; } = "";

    /// <summary>Line discount.</summary>
    public string DiscountDisplay { get; set; } = "";

    public string Reason { get; set; } = "";

    /// <summary>
    /// Nothing in this builder reads these six columns. They reach a report only through what the
    /// template or design binds.
    /// </summary>
    public string EntryDate { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Description { get; set; } = "";
    public string Debit { get; set; } = "";
    public string Credit { get; set; } = "";
    public string Balance { get; set; } = "";
}

public static class A4InvoiceBuilder
{
    public const string TemplateFileName = "InvoiceA4.frx";

    /// <summary>
    /// The catch covers Render too, because Render disposes any pages it has made before it
    /// rethrows. An exception from the fallback itself, such as a missing template file, still
    /// escapes to the caller.
    /// </summary>
    public static List<Bitmap> BuildPages(A4InvoiceHeaderDto header, IReadOnlyList<A4InvoiceLineDto> lines,
        byte[]? logoBytes, string? qrBase64, bool bilingual, int dpi = 200, InvoiceDesign? design = null)
    {
        // Build the report from the selected design. If that fails for any reason,
        // print the built-in layout instead — an invoice must always be able to come out.
        try
        {
            var doc  = InvoiceDocument.FromLegacy(header, lines, logoBytes, qrBase64, bilingual);
            var spec = design ?? InvoiceDesign.Standard();
            // The report is disposed when this method returns. The pages survive because Render
            // hands back independent bitmap copies.
            using var report = InvoiceReportGenerator.Build(spec, doc);
            return Render(report, dpi);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"A4 design could not be rendered, printing the built-in layout instead: {ex}");
            return BuildPagesFromTemplate(header, lines, logoBytes, qrBase64, bilingual, dpi);
        }
    }

    /// <summary>Print the fixed <see cref="TemplateFileName"/> layout.</summary>
    public static List<Bitmap> BuildPagesFromTemplate(A4InvoiceHeaderDto header, IReadOnlyList<A4InvoiceLineDto> lines,
        byte[]? logoBytes, string? qrBase64, bool bilingual, int dpi = 200)
    {
        // The path is resolved under the application base directory. A missing file throws instead
        // of printing a blank page.
        var path = Path.Combine(AppContext.BaseDirectory, "Templates", "FastReport", TemplateFileName);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Report template not found: {path}.", path);

        using var report = new Report();
        report.Load(path);
        ReportBranding.Apply(report);

        // The header is wrapped in a one-element list so the "Header" source has exactly one row.
        report.RegisterData(new List<A4InvoiceHeaderDto> { header }, "Header");
        report.RegisterData(lines.ToList(), "Lines");

        // For a single-language print, every component whose name ends in "Ar" is hidden, matched
        // case-sensitively. For example, txtQrAr is hidden.
        if (!bilingual)
        {
            foreach (var obj in report.AllObjects
                                      .OfType<ReportComponentBase>()
                                      .Where(o => o.Name.EndsWith("Ar", StringComparison.Ordinal)))
            {
                obj.Visible = false;
            }
        }

        // Templates without a picLogo object skip this step entirely. A null or empty logo hides
        // the picture.
        if (report.FindObject("picLogo") is PictureObject logoPic)
        {
            if (logoBytes is { Length: > 0 })
            {
                using var msLogo = new MemoryStream(logoBytes);
                // The image is copied into a new Bitmap because an image loaded from a stream
                // depends on that stream, which is disposed here.
                using var logoImg = Image.FromStream(msLogo);
                logoPic.Image = new Bitmap(logoImg);
            }
            else
            {
                logoPic.Visible = false;
            }
        }

        // The QR image is drawn only when there is non-blank text and a picQr object exists.
        // Otherwise the else branch hides all four QR-related objects.
        if (!string.IsNullOrWhiteSpace(qrBase64)
            && report.FindObject("picQr") is PictureObject qrPic)
        {
            using var qrGen = new QRCodeGenerator();
            // The text is encoded as given, with medium error correction. GetGraphic(10, true)
            // draws 10 pixels per module and adds a quiet zone.
            using var qrData = qrGen.CreateQrCode(qrBase64, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrData);
            var qrBytes = qrCode.GetGraphic(10, true);
            using var msQr = new MemoryStream(qrBytes);
            using var qrImg = Image.FromStream(msQr);
            qrPic.Image = new Bitmap(qrImg);
        }
        else
        {
            foreach (var name in new[] { "picQr", "txtQrEn", "txtQrAr", "txtZatcaStatus" })
            {
                if (report.FindObject(name) is ReportComponentBase c)
                    c.Visible = false;
            }
        }

        return Render(report, dpi);
    }

    /// <summary>
    /// Export a prepared report to one bitmap per page.
    /// </summary>
    /// <remarks>
    /// Each page is exported on its own to a temporary file and copied out before that file is
    /// deleted, so every bitmap is genuinely that page.
    /// </remarks>
    public static List<Bitmap> Render(Report report, int dpi)
    {
        // The watermark is set before Prepare so it appears on the prepared pages.
        DemoWatermark.ApplyToPages(report);
        report.Prepare();

        var tempFolder = Path.Combine(RetailPOS.Domain.Branding.AppBrand.TempFolder, "A4Print");
        Directory.CreateDirectory(tempFolder);
        // Within one process this folder is swept once. That sweep removes files untouched for
        // over a day.
        TempFileSweeper.SweepOnce(tempFolder);

        var pages = new List<Bitmap>();
        try
        {
            // Prepared pages are numbered from 1. For pageNo 3, PageNumbers is "3", so only that
            // page is exported. Each file gets a GUID name so concurrent renders never share a
            // path.
            for (var pageNo = 1; pageNo <= report.PreparedPages.Count; pageNo++)
            {
                var pagePath = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    using (var exporter = new ImageExport
                    {
                        ImageFormat = ImageExportFormat.Png,
                        Resolution = dpi,
                        PageRange = PageRange.Numbers,
                        PageNumbers = pageNo.ToString(),
                        SeparateFiles = false
                    })
                    {
                        report.Export(exporter, pagePath);
                    }

                    // Clone and release the file handle straight away so the temp file can be deleted.
                    using var single = new Bitmap(pagePath);
                    // Bitmap(path) keeps the file locked until disposed. The copy is kept and the
                    // original is released before the finally block deletes the file.
                    pages.Add(new Bitmap(single));
                }
                finally
                {
                    // Deletion failures are swallowed. Leftover files are cleared by a later
                    // sweep.
                    TempFileSweeper.TryDelete(pagePath);
                }
            }
        }
        catch
        {
            // Pages already copied are disposed before rethrowing, so a failed render returns
            // nothing that leaks.
            foreach (var p in pages) p.Dispose();
            throw;
        }
        return pages;
    }
}
