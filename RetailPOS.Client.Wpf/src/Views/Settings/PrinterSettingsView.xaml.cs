using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using RetailPOS.Client.Wpf.Barcoding;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf.Views.Settings;

public partial class PrinterSettingsView : UserControl
{
    // WPF device-independent units (1/96 inch) per millimetre.
    private const double DiuPerMm = 96.0 / 25.4;

    public PrinterSettingsView()
    {
        InitializeComponent();
    }

    // Stickers → a sticker-sized slip: a short label headline over a Code-128
    // barcode, written as XPS to the selected local print queue.
    private void TestStickerPrinterButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrinterSettingsViewModel vm) return;
        // The printer details this test needs live in VM state — persist them first so
        // a stray edit can never be dropped by the test (and so testing doubles as save).
        if (string.IsNullOrWhiteSpace(vm.StickerPrinterName))
        {
            vm.StatusMessage = "Select a sticker printer first.";
            vm.IsError = true;
            return;
        }
        // Saving runs only after the printer-name check, so a blank printer name is never saved by
        // this test.
        vm.SaveCommand.Execute(null);
        try
        {
            // A 50 × 25 mm sticker is about 189 × 94.5 device-independent units (50 × 96 / 25.4 ≈
            // 189).
            double stickerWidth = 50 * DiuPerMm;
            double stickerHeight = 25 * DiuPerMm;

            var server = new System.Printing.LocalPrintServer();
            using var queue = server.GetPrintQueue(vm.StickerPrinterName);
            var ticket = queue.DefaultPrintTicket;
            // The page size goes on the queue's default ticket, and the same ticket is passed to
            // Write below, so the job prints at sticker size.
            ticket.PageMediaSize = new System.Printing.PageMediaSize(stickerWidth, stickerHeight);

            var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(queue);
            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, stickerWidth, stickerHeight));
                // A 2 mm margin is about 7.56 units, so the text and barcode width is about 189 −
                // 15.1 ≈ 173.9 units.
                double margin = 2 * DiuPerMm;
                var text = new FormattedText(
                    "TEST STICKER", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Black,
                    VisualTreeHelper.GetDpi(visual).PixelsPerDip)
                {
                    MaxTextWidth = stickerWidth - margin * 2,
                    TextAlignment = TextAlignment.Center
                };
                ctx.DrawText(text, new Point(margin, margin));
                var barcode = BarcodeRenderer.Render("123456789012", stickerWidth - margin * 2, stickerHeight * 0.4, null);
                // The barcode is drawn only when the renderer returns an image; otherwise the slip
                // carries just the headline.
                if (barcode is not null)
                    ctx.DrawImage(barcode, new Rect(margin, margin + text.Height + 2,
                        stickerWidth - margin * 2, stickerHeight * 0.4));
            }
            writer.Write(visual, ticket);
            vm.StatusMessage = $"Test sticker sent to {vm.StickerPrinterName}.";
            vm.IsError = false;
        }
        catch (Exception ex)
        {
            vm.StatusMessage = $"Test print failed: {ex.Message}";
            vm.IsError = true;
        }
    }
}
