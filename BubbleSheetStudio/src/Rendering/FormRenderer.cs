/*
 * Draws a form page as WPF vector graphics and sends each page of a design to a printer. Rendering
 * fills the page white and draws the title, plus a page indicator for multi-page designs. It then
 * draws each block's caption and the bubble outlines from BubbleLayoutCalculator, and finally four
 * black corner squares. Model coordinates are millimetres and are scaled to device-independent
 * pixels here. Printing wraps each rendered page in a small FrameworkElement host inside a
 * FixedPage and writes the resulting FixedDocument through an XPS writer.
 */
namespace BubbleSheetStudio.Rendering;

using BubbleSheetStudio.Models;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System.Printing;

public static class FormRenderer
{
    /// <summary>
    /// WPF units are 1/96 inch, so one millimetre is about 3.78 units; a 210 mm page width becomes
    /// about 793.7.
    /// </summary>
    public const double MmToPixels = 96.0 / 25.4;
    public const double FiducialSizeMm = 7.0;
    public const double FiducialSizeLargeMm = 11.0;
    public const double FiducialMarginMm = 6.0;

    public static DrawingVisual RenderPageToDrawingVisual(FormDesign design, FormPage page)
    {
        var visual = new DrawingVisual();
        double pageWidthPx = design.PageWidthMm * MmToPixels;
        double pageHeightPx = design.PageHeightMm * MmToPixels;

        using (DrawingContext dc = visual.RenderOpen())
        {
            // Painted first so that everything drawn after it lands on an opaque page.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageWidthPx, pageHeightPx));

            // Title Block
            var titleTypeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                FontWeights.Bold, FontStretches.Normal);
            var titleText = new FormattedText(design.Title, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, titleTypeface, 16, Brushes.Black, 96);

            // Unlike X, this Y coordinate is already in pixels and is not scaled.
            dc.DrawText(titleText, new Point(21.0 * MmToPixels, 22.67716535433071)); // 0.6cm top

            // Page indicator (if multiple pages)
            if (design.Pages.Count > 1)
            {
                var pageTypeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                    FontWeights.Normal, FontStretches.Normal);
                // IndexOf compares references because FormPage does not override equality; a page
                // that is not in this design would read as Page 0.
                int pageIndex = design.Pages.IndexOf(page);
                var pageIndicator = new FormattedText(
                    $"Page {pageIndex + 1} of {design.Pages.Count}{(string.IsNullOrWhiteSpace(page.Title) ? "" : " - " + page.Title)}",
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    pageTypeface, 9, Brushes.Gray, 96);
                // Placed directly under the title, using the title's measured height plus 2 units.
                dc.DrawText(pageIndicator, new Point(21.0 * MmToPixels, 22.67716535433071 + titleText.Height + 2));
            }

            // Blocks
            foreach (var block in page.Blocks)
            {
                DrawBlock(dc, block);
            }

            // Fiducials
            DrawFiducialMarkers(dc, design);
        }

        return visual;
    }

    /// <summary>
    /// Called last during rendering, so the squares paint over any block that overlaps a corner.
    /// The top-left square is 11 mm and the other three are 7 mm, which makes that corner unlike
    /// the rest. Each square is inset 6 mm from its two nearest edges; on a 210 mm page the
    /// right-hand squares span 197–204 mm.
    /// </summary>
    private static void DrawFiducialMarkers(DrawingContext dc, FormDesign design)
    {
        double sizeMm = FiducialSizeLargeMm;
        double xMarginMm = FiducialMarginMm;
        double yMarginMm = FiducialMarginMm;

        double widthPx = design.PageWidthMm * MmToPixels;
        double heightPx = design.PageHeightMm * MmToPixels;

        // Top-Left
        dc.DrawRectangle(Brushes.Black, null, new Rect(xMarginMm * MmToPixels, yMarginMm * MmToPixels, sizeMm * MmToPixels, sizeMm * MmToPixels));
        // Top-Right
        dc.DrawRectangle(Brushes.Black, null, new Rect(widthPx - (xMarginMm + FiducialSizeMm) * MmToPixels, yMarginMm * MmToPixels, FiducialSizeMm * MmToPixels, FiducialSizeMm * MmToPixels));
        // Bottom-Left
        dc.DrawRectangle(Brushes.Black, null, new Rect(xMarginMm * MmToPixels, heightPx - (yMarginMm + FiducialSizeMm) * MmToPixels, FiducialSizeMm * MmToPixels, FiducialSizeMm * MmToPixels));
        // Bottom-Right
        dc.DrawRectangle(Brushes.Black, null, new Rect(widthPx - (xMarginMm + FiducialSizeMm) * MmToPixels, heightPx - (yMarginMm + FiducialSizeMm) * MmToPixels, FiducialSizeMm * MmToPixels, FiducialSizeMm * MmToPixels));
    }

    private static void DrawBlock(DrawingContext dc, FormBlock block)
    {
        // Draw Label Title
        var labelTypeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);
        var labelText = new FormattedText(block.Label, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, labelTypeface, 9, Brushes.Black, 96);

        // The caption sits at the block's top-left, inside the 5.5 mm band the layout leaves above
        // the bubbles.
        dc.DrawText(labelText, new Point(block.X * MmToPixels, block.Y * MmToPixels));

        // Label blocks stop after the caption and draw no bubbles.
        if (block.Type == BlockType.Label) return;

        // Bubbles are outlines only, drawn with a 1-unit black pen at the calculator's centres and
        // radius.
        var bubbles = BubbleLayoutCalculator.CalculateBubbles(block);
        foreach (var b in bubbles)
        {
            var center = new Point(b.CenterXMm * MmToPixels, b.CenterYMm * MmToPixels);
            double rx = b.RadiusMm * MmToPixels;

            // Bubble outline
            dc.DrawEllipse(null, new Pen(Brushes.Black, 1), center, rx, rx);

            // Draw small value label next to the bubble
            if (block.Type == BlockType.ChoiceGrid)
            {
                // Below the bubble
                var valText = new FormattedText(b.Value, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    7, Brushes.Black, 96);
                // Choice values are centred horizontally under their bubble, with a 1-unit gap
                // below the outline.
                dc.DrawText(valText, new Point(center.X - valText.Width / 2.0, center.Y + rx + 1));
            }
            else if (b.ColumnIndex == 0)
            {
                // Grids label only column 0, because every column repeats the same values. The
                // text ends 2 units left of the bubble, outside the block's left edge, and is
                // centred vertically on the row.
                var valText = new FormattedText(b.Value, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    7, Brushes.Gray, 96);
                dc.DrawText(valText, new Point(center.X - rx - valText.Width - 2, center.Y - valText.Height / 2.0));
            }
        }
    }

    public static void Print(FormDesign design, string printerName)
    {
        var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(printerName);
        var ticket = queue.DefaultPrintTicket;
        // PageMediaSize takes 1/96-inch units, matching the scaled size given to each FixedPage.
        ticket.PageMediaSize = new PageMediaSize(design.PageWidthMm * MmToPixels, design.PageHeightMm * MmToPixels);

        var fixedDoc = new FixedDocument();
        foreach (var page in design.Pages)
        {
            // Each page gets its own DrawingVisual; the host gives it an explicit size so the
            // fixed page lays it out at full page size.
            var host = new DrawingVisualHost(RenderPageToDrawingVisual(design, page))
            {
                Width = design.PageWidthMm * MmToPixels,
                Height = design.PageHeightMm * MmToPixels
            };

            var fixedPage = new FixedPage
            {
                Width = host.Width,
                Height = host.Height
            };
            fixedPage.Children.Add(host);

            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
            fixedDoc.Pages.Add(pageContent);
        }

        // The job description shown in the print queue is the form title.
        queue.CurrentJobSettings.Description = design.Title;
        var writer = PrintQueue.CreateXpsDocumentWriter(queue);
        // The whole document goes out through the XPS writer with the adjusted default ticket; the
        // queue is disposed when the method returns.
        writer.Write(fixedDoc.DocumentPaginator, ticket);
    }
}

/// <summary>
/// Exposes one DrawingVisual as the element's only visual child so a raw visual can sit inside a
/// FixedPage. AddVisualChild links the visual into the tree, and WPF then reaches it through the
/// count and getter below.
/// </summary>
internal class DrawingVisualHost : FrameworkElement
{
    private readonly DrawingVisual _visual;
    public DrawingVisualHost(DrawingVisual visual)
    {
        _visual = visual;
        AddVisualChild(visual);
    }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _visual;
}
