/*
 * Prints pharmacy dosage labels as vector drawings, one page per label. PrintAsync reads the label
 * size from system settings and converts it from millimetres to device-independent units. It
 * builds every page with Build, then sends the pages either straight to the assigned sticker
 * printer with a label-sized ticket or, when none is assigned, through the standard print dialog.
 * Build stacks the text lines top to bottom and shrinks all fonts together until they fit the
 * label height.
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

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Vector drug label printed on the sticker printer,
/// falling back to the system print dialog.</summary>
public class DrugLabelPrinter : IDrugLabelPrinter
{
    /// <summary>
    /// 96 units per inch divided by 25.4 mm per inch is about 3.78 units per mm, so a 50 mm label
    /// is about 189 units wide.
    /// </summary>
    private const double DiuPerMm = 96.0 / 25.4;
    private readonly ISystemSettingsApiClient _settings;
    private readonly ILocalPrinterSettingsService _printers;

    public DrugLabelPrinter(ISystemSettingsApiClient settings, ILocalPrinterSettingsService printers) { _settings = settings; _printers = printers; }

    public async Task PrintAsync(IReadOnlyList<DrugLabelDto> labels, CancellationToken ct = default)
    {
        // An empty list returns before settings are read or any dialog is shown.
        if (labels.Count == 0) return;
        var (wMm, hMm) = await ReadSizeMmAsync();
        var widthDiu = wMm * DiuPerMm;
        var heightDiu = hMm * DiuPerMm;
        // Right-to-left layout is used only for Arabic or Urdu; with no localization service the
        // layout stays left-to-right.
        var rtl = LocalizationService.Current?.CurrentLanguage is AppLanguage.Arabic or AppLanguage.Urdu;
        var pages = labels.Select(l => Build(l, widthDiu, heightDiu, rtl)).ToList();

        var printerName = _printers.GetAssignments().StickerPrinterName;
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            // A named sticker printer bypasses the dialog, and the ticket's media size is set to
            // the label's width and height.
            using var queue = new LocalPrintServer().GetPrintQueue(printerName);
            var ticket = queue.DefaultPrintTicket;
            ticket.PageMediaSize = new PageMediaSize(widthDiu, heightDiu);
            foreach (var page in pages) PrintQueue.CreateXpsDocumentWriter(queue).Write(page, ticket);
            return;
        }

        var dlg = new PrintDialog();
        // Cancelling the dialog prints nothing.
        if (dlg.ShowDialog() != true) return;
        foreach (var page in pages) dlg.PrintVisual(page, "Dosage label");
    }

    /// <summary>
    /// Both settings must parse as invariant-culture numbers, with width over 20 mm and height over
    /// 15 mm. Any other result, or an exception from the settings call, gives 50 × 38 mm; for
    /// example, width 40 with height 10 falls back to the default.
    /// </summary>
    private async Task<(double Width, double Height)> ReadSizeMmAsync()
    {
        try
        {
            if (double.TryParse(await _settings.GetValueAsync("Pharmacy.LabelWidthMm", default), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                double.TryParse(await _settings.GetValueAsync("Pharmacy.LabelHeightMm", default), NumberStyles.Float, CultureInfo.InvariantCulture, out var height) &&
                width > 20 && height > 15)
                return (width, height);
        }
        catch { }
        return (50, 38);
    }

    /// <summary>
    /// Returns the key itself when there is no localization service or no translation.
    /// </summary>
    private static string T(string key) => LocalizationService.Current?[key] ?? key;

    /// <summary>One label, all units (Diu). Shop line → patient → drug → dosage → counselling →
    /// batch/expiry → date/invoice/doctor → footer, shrunk to fit the label height.</summary>
    public static DrawingVisual Build(DrugLabelDto l, double widthDiu, double heightDiu, bool rtl = false)
    {
        var visual = new DrawingVisual();
        // Padding is 4% of the width but at least 2 units, for example about 7.6 on a 189-unit
        // label.
        var pad = Math.Max(2, widthDiu * 0.04);
        var flow = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var lines = new List<(string Text, double PtBase, bool Bold)>
        {
            (l.ShopName + (string.IsNullOrWhiteSpace(l.ShopPhone) ? "" : "  " + l.ShopPhone), 6.5, true),
            (l.PatientName, 8, true),
            ($"{l.ProductName}{(string.IsNullOrWhiteSpace(l.Strength) ? "" : " " + l.Strength)}  x{l.Qty:0.##} {l.Unit}", 8, true),
        };
        if (!string.IsNullOrWhiteSpace(l.Dosage)) lines.Add((l.Dosage, 8.5, true));
        if (!string.IsNullOrWhiteSpace(l.Counselling)) lines.Add((l.Counselling, 6.5, false));
        // Batch and expiry share one line; a missing part is dropped, and the line is skipped when
        // both are missing.
        var bx = string.Join("  ", new[] {
            string.IsNullOrWhiteSpace(l.BatchNo) ? null : T("Pharmacy.Label.Batch") + " " + l.BatchNo,
            l.ExpiryDate is { } d ? T("Pharmacy.Label.Exp") + " " + d.ToString("MM/yyyy", CultureInfo.InvariantCulture) : null,
        }.Where(x => x != null));
        if (bx.Length > 0) lines.Add((bx, 6, false));
        lines.Add(($"{l.DispensedOn:dd-MM-yyyy}  {l.InvoiceNo}{(string.IsNullOrWhiteSpace(l.DoctorName) ? "" : "  " + l.DoctorName)}", 6, false));
        if (!string.IsNullOrWhiteSpace(l.Footer)) lines.Add((l.Footer, 6, false));

        // Scale drops by 0.05 until all lines fit inside the padded height, and stops near 0.5, so
        // a crowded label is not shrunk below about half size.
        var scale = 1.0;
        while (scale > 0.5 && lines.Sum(x => MeasureHeight(x, scale)) > heightDiu - pad * 2) scale -= 0.05;
        double MeasureHeight((string Text, double PtBase, bool Bold) x, double s)
            => FormatLine(x, s).Height;
        // Measuring and drawing share this formatter, so measured heights include wrapping to two
        // lines and ellipsis trimming at the padded width. Points convert to units by 96/72, so 8
        // pt at scale 1 is about 10.7 units.
        FormattedText FormatLine((string Text, double PtBase, bool Bold) x, double s)
            => new(x.Text, CultureInfo.CurrentUICulture, flow,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, x.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                x.PtBase * s * 96.0 / 72.0, Brushes.Black, 1.0)
                { MaxTextWidth = Math.Max(10, widthDiu - pad * 2), MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis };

        using var ctx = visual.RenderOpen();
        ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, widthDiu, heightDiu));
        var y = pad;
        foreach (var x in lines)
        {
            var text = FormatLine(x, scale);
            // With right-to-left flow, the text is anchored at the right padding edge.
            ctx.DrawText(text, new Point(rtl ? widthDiu - pad : pad, y));
            y += text.Height;
        }
        return visual;
    }
}
