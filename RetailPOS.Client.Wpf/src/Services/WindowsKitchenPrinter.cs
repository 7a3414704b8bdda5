/*
 * Builds a kitchen order ticket as a list of text lines, each with a bold flag, and prints it
 * through System.Drawing on the printer assigned to this terminal. PrintKotAsync checks the
 * assignment and assembles the lines. It then runs Print on a pool thread behind a lock. Print
 * sizes a single page to the line count and draws the lines from the top down.
 */
using System.Drawing;
using System.Drawing.Printing;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Prints kitchen order tickets on this terminal's kitchen printer (Printer Settings): the table,
/// the time and one line per item with its quantity and any special instructions, in a large
/// plain font on 80mm roll paper.
/// </summary>
public class WindowsKitchenPrinter : IKitchenPrinter
{
    private const int PaperWidthHundredthsOfInch = 315; // 80mm
    private readonly ILocalPrinterSettingsService _printerSettings;
    private readonly SemaphoreSlim _printLock = new(1, 1);

    public WindowsKitchenPrinter(ILocalPrinterSettingsService printerSettings) => _printerSettings = printerSettings;

    public Task<bool> IsPrinterAvailableAsync(CancellationToken ct = default)
    {
        var printerName = _printerSettings.GetAssignments().KitchenPrinterName;
        // A terminal with no kitchen printer assigned counts as unavailable; otherwise the
        // assigned name must appear among the printers installed on this machine.
        if (string.IsNullOrWhiteSpace(printerName)) return Task.FromResult(false);
        return Task.FromResult(_printerSettings.GetInstalledPrinterNames().Contains(printerName));
    }

    public async Task PrintKotAsync(string tableName, IReadOnlyList<KotLine> lines, CancellationToken ct = default)
    {
        var printerName = _printerSettings.GetAssignments().KitchenPrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("No kitchen printer configured for this terminal. Set one in Settings -> Printer Settings.");

        // Each entry pairs a line with a bold flag, which Print uses to choose between the 12pt
        // bold font and the 10pt regular one.
        var text = new List<(string Text, bool Bold)>
        {
            ("KITCHEN ORDER", true),
            (tableName, true),
            (DateTime.Now.ToString("dd/MM/yyyy HH:mm"), false),
            (new string('-', 32), false),
        };
        foreach (var line in lines)
        {
            // The 0.## format drops trailing zeros: a quantity of 3 prints as "3 x", 2.5 as "2.5
            // x" and 1.256 as "1.26 x".
            text.Add(($"{line.Qty:0.##} x {line.ProductName}", true));
            if (!string.IsNullOrWhiteSpace(line.SpecialInstructions))
                text.Add(("   * " + line.SpecialInstructions, false));
        }
        text.Add((new string('-', 32), false));

        // GDI+ printing is not thread-safe; one ticket at a time, off the UI thread.
        await _printLock.WaitAsync(ct);
        try
        {
            // The token only stops printing that has not yet started; once Print is running on the
            // pool thread, the job goes through.
            await Task.Run(() => Print(printerName, "KOT " + tableName, text), ct);
        }
        finally { _printLock.Release(); }
    }

    private static void Print(string printerName, string jobName, List<(string Text, bool Bold)> text)
    {
        using var regular = new Font("Segoe UI", 10f);
        using var bold = new Font("Segoe UI", 12f, FontStyle.Bold);
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printerName;
        document.DocumentName = jobName;
        // Page height is in hundredths of an inch: 60 plus 24 per line, so a ticket of 10 lines is
        // 300, or three inches.
        var height = 60 + text.Count * 24;
        document.DefaultPageSettings.PaperSize = new PaperSize("Kitchen ticket", PaperWidthHundredthsOfInch, height);
        document.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
        document.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return;
            var area = e.MarginBounds;
            float y = area.Top;
            foreach (var (line, isBold) in text)
            {
                var font = isBold ? bold : regular;
                // Measuring against the margin width wraps long lines, and y moves down by each
                // line's measured height plus 2, so wrapped text does not run into the next line.
                var size = e.Graphics.MeasureString(line, font, area.Width);
                e.Graphics.DrawString(line, font, Brushes.Black, new RectangleF(area.Left, y, area.Width, size.Height));
                y += size.Height + 2;
            }
            e.HasMorePages = false;
        };
        document.Print();
    }
}
