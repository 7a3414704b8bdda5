using System.Drawing;
using System.Linq;

namespace RetailPOS.Reporting.Templates;

/// <summary>
/// "DEMO" drawn across every page of a report that is about to be printed without a licence.
///
/// Applied to the built report rather than to each template, so every printable document
/// carries it without its layout changing.
/// </summary>
public static class DemoWatermark
{
    public const string Text = "DEMO";
    public const string ThermalLine = "*** DEMO - NOT A VALID INVOICE ***";

    /// <summary>Overlay the DEMO watermark on every page. A no-op for a licensed copy.</summary>
    public static void ApplyToPages(FastReport.Report report)
    {
        // Licensed copies return before touching the report, so their pages stay unchanged.
        if (!RetailPOS.Domain.Branding.DemoMode.IsActive) return;

        foreach (var page in report.Pages.OfType<FastReport.ReportPage>())
        {
            page.Watermark.Enabled = true;
            page.Watermark.Text = Text;
            // A new Font per page; at 110 pt the text spans an A4 page diagonally.
            page.Watermark.Font = new Font("Arial", 110, FontStyle.Bold);
            // Alpha 70 of 255 keeps the red text faint enough that the invoice underneath stays
            // readable.
            page.Watermark.TextFill = new FastReport.SolidFill(Color.FromArgb(70, 200, 30, 30));
            page.Watermark.TextRotation = FastReport.WatermarkTextRotation.ForwardDiagonal;
            page.Watermark.ShowTextOnTop = true;
        }
    }

    /// <summary>
    /// Put a visible DEMO line at the top and bottom of every page of a thermal receipt,
    /// where the page has no title or summary band of its own.
    /// </summary>
    public static void ApplyToThermal(FastReport.Report report)
    {
        if (!RetailPOS.Domain.Branding.DemoMode.IsActive) return;

        foreach (var page in report.Pages.OfType<FastReport.ReportPage>())
        {
            // Printable width in report units: paper width minus both margins, converted from
            // millimetres.
            var width = (float)((page.PaperWidth - page.LeftMargin - page.RightMargin)
                                * FastReport.Utils.Units.Millimeters);

            // Only pages without a title or summary band get one, so an existing band is never
            // replaced.
            page.ReportTitle ??= AddDemoLine(new FastReport.ReportTitleBand { Name = "DemoTitleBand" }, "txtDemoTop", width);
            page.ReportSummary ??= AddDemoLine(new FastReport.ReportSummaryBand { Name = "DemoSummaryBand" }, "txtDemoBottom", width);
        }
    }

    private static T AddDemoLine<T>(T band, string textName, float pageWidth) where T : FastReport.BandBase
    {
        band.Width = pageWidth;
        // 26-unit band holds the 22-unit text placed 2 units down, leaving 2 below.
        band.Height = 26;
        var text = new FastReport.TextObject
        {
            Name = textName,
            Bounds = new RectangleF(0, 2, pageWidth, 22),
            Text = ThermalLine,
            Font = new Font("Arial", 9, FontStyle.Bold),
            TextColor = Color.Black,
            HorzAlign = FastReport.HorzAlign.Center,
            VertAlign = FastReport.VertAlign.Center,
            AllowExpressions = false
        };
        band.Objects.Add(text);
        return band;
    }
}
