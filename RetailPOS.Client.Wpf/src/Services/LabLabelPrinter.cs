/*
 * Prints a lab specimen sticker showing patient details, the ordered tests and the sample barcode.
 * PrintAsync takes the sticker size from the barcode sticker settings and builds one visual with
 * Build. It prints that visual the requested number of times, either directly to the assigned
 * sticker printer with a label-sized ticket or through the print dialog. Build shrinks the text
 * block so it fits above a barcode strip reserved at the bottom.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Barcoding;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Sticker-printer specimen label, sized from the barcode sticker settings.</summary>
public class LabLabelPrinter : ILabLabelPrinter
{
    private const double DiuPerMm = 96.0 / 25.4;
    private readonly ISystemSettingsApiClient _settings;
    private readonly ILocalPrinterSettingsService _printers;

    public LabLabelPrinter(ISystemSettingsApiClient settings, ILocalPrinterSettingsService printers)
    { _settings = settings; _printers = printers; }

    public async Task PrintAsync(LabOrderDetailDto order, int copies = 1, CancellationToken ct = default)
    {
        var size = await ReadSizeAsync();
        var printerName = _printers.GetAssignments().StickerPrinterName;
        var widthDiu = size.WidthMm * DiuPerMm;
        var heightDiu = size.HeightMm * DiuPerMm;
        var visual = Build(order, widthDiu, heightDiu);

        if (!string.IsNullOrWhiteSpace(printerName))
        {
            using var queue = new LocalPrintServer().GetPrintQueue(printerName);
            var ticket = queue.DefaultPrintTicket;
            ticket.PageMediaSize = new PageMediaSize(widthDiu, heightDiu);
            // A copies value below 1 still prints once, and each copy gets a new XPS writer that
            // reuses the same visual and ticket.
            for (var i = 0; i < Math.Max(1, copies); i++)
            {
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                writer.Write(visual, ticket);
            }
        }
        else
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;
            for (var i = 0; i < Math.Max(1, copies); i++) dlg.PrintVisual(visual, "Lab label " + order.OrderNo);
        }
    }

    /// <summary>
    /// A named preset that is not custom wins; otherwise the custom width and height must both
    /// parse and exceed 5 mm. An unknown name, bad numbers or an exception fall back to the Wide
    /// Shelf Label preset, or to 50 × 25 mm if that preset is absent.
    /// </summary>
    private async Task<StickerSize> ReadSizeAsync()
    {
        try
        {
            var name = await _settings.GetValueAsync("BarcodeSticker.SizeName", default);
            var preset = StickerSize.Presets.FirstOrDefault(p => p.Name == name);
            if (preset is { IsCustom: false }) return preset;
            if (double.TryParse(await _settings.GetValueAsync("BarcodeSticker.CustomWidthMm", default), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) &&
                double.TryParse(await _settings.GetValueAsync("BarcodeSticker.CustomHeightMm", default), NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && w > 5 && h > 5)
                return new StickerSize("Custom", w, h);
        }
        catch { }
        return StickerSize.Presets.FirstOrDefault(p => p.Name == "Wide Shelf Label") ?? new StickerSize("Custom", 50, 25);
    }

    /// <summary>Visual in Diu: patient line, MRN/age/gender, test names, barcode + text.</summary>
    public static DrawingVisual Build(LabOrderDetailDto order, double widthDiu, double heightDiu)
    {
        var visual = new DrawingVisual();
        using var ctx = visual.RenderOpen();
        ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, widthDiu, heightDiu));
        var pad = Math.Max(2, widthDiu * 0.04);
        // Test names are de-duplicated and capped at six before joining.
        var tests = string.Join(", ", order.Items.Select(i => i.TestName).Distinct().Take(6));
        // The second line joins the MRN, the age with a y suffix, and the gender's first letter,
        // which is omitted for Unspecified; Trim removes spaces left by missing parts.
        var lines = new List<(string Text, double PtBase, bool Bold)>
        {
            (order.PatientName, 9, true),
            ($"{order.Mrn}  {(order.AgeYears is { } age ? age + "y" : "")} {(order.Gender == "Unspecified" ? "" : order.Gender[..1])}".Trim(), 7.5, false),
            (tests, 6.5, false),
        };

        double Measure(double scale) => lines.Sum(l => new FormattedText(l.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), l.PtBase * scale * 96.0 / 72.0, Brushes.Black, 1.0).Height);
        // The barcode gets 34% of the height, at least 14 units, and the text gets what remains
        // after three paddings and 10 units kept for the digits. For a 50 × 25 mm sticker, the
        // height is about 94.5, the pad about 7.6 and the bar about 32.1, leaving about 29.7 for
        // text.
        var barHeight = Math.Max(14, heightDiu * 0.34);
        var available = heightDiu - barHeight - pad * 3 - 10;
        // Scale steps down by 0.05 while the text is too tall, and stops near 0.55.
        var scale = 1.0;
        while (scale > 0.55 && Measure(scale) > available) scale -= 0.05;

        var y = pad;
        foreach (var (text, point, bold) in lines)
        {
            // Each line is limited to a single line and ends with an ellipsis when too wide.
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                point * scale * 96.0 / 72.0, Brushes.Black, 1.0) { MaxTextWidth = Math.Max(10, widthDiu - pad * 2), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            ctx.DrawText(ft, new Point(pad, y));
            y += ft.Height;
        }

        var barcode = BarcodeRenderer.Render(order.SampleBarcode, widthDiu - pad * 2, barHeight, null);
        // The barcode fills the padded width just above the digits; if rendering returns null,
        // only the digits are printed.
        if (barcode != null) ctx.DrawImage(barcode, new Rect(pad, heightDiu - barHeight - pad - 9, widthDiu - pad * 2, barHeight));
        var human = new FormattedText(order.SampleBarcode, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 6.5 * 96.0 / 72.0, Brushes.Black, 1.0);
        // The digits are centred but never start left of the padding; 6.5 pt is about 8.7 units.
        ctx.DrawText(human, new Point(Math.Max(pad, (widthDiu - human.Width) / 2), heightDiu - pad - 9));
        return visual;
    }
}
