/*
 * Previews a list of already-rendered page bitmaps and prints them either from the window or
 * directly to a named queue. Print_Click and PrintPages first choose a queue, then branch on
 * IsMicrosoftPdfPrinter. For the PDF queue, SaveThroughPdfPrinter asks for a file path, and
 * WriteThroughPrinter draws each bitmap across the full page through GDI. Every other printer
 * receives the FixedDocument built by BuildDocument. Before GDI printing, pages are converted to
 * System.Drawing bitmaps, which are disposed once the job ends.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WindowsPrintDialog = System.Windows.Controls.PrintDialog;
using GdiGraphics = System.Drawing.Graphics;
using Bitmap = System.Drawing.Bitmap;
using RectangleF = System.Drawing.RectangleF;
using Image = System.Windows.Controls.Image;

namespace RetailPOS.Client.Wpf.Views.Printing;

/// <summary>
/// Shows generated A4 document pages and provides the normal print/PDF path.
/// </summary>
public partial class A4PreviewWindow : Window
{
    /// <summary>
    /// A4 is 210 × 297 mm; at 96 units per inch that is 210 / 25.4 × 96 ≈ 793.70 by 297 / 25.4 × 96
    /// ≈ 1122.52.
    /// </summary>
    private const double A4WidthDip = 793.7007874015749;
    private const double A4HeightDip = 1122.5196850393702;

    private readonly IReadOnlyList<BitmapSource> _pages;
    private readonly string _jobName;
    private readonly string _fileName;

    public A4PreviewWindow(IReadOnlyList<BitmapSource> pages, string title, string? fileName = null)
    {
        InitializeComponent();
        _pages = pages;
        _jobName = title;
        // A blank or whitespace file name falls back to the title, which SafeFileName later cleans
        // into the suggested PDF name.
        _fileName = string.IsNullOrWhiteSpace(fileName) ? title : fileName;
        TitleText.Text = title;
        Title = title + " - A4";
        PagesList.ItemsSource = pages;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new WindowsPrintDialog();
        if (dialog.ShowDialog() != true) return;

        // PDF output skips the WPF print path and is written through GDI after a save-location
        // prompt.
        if (IsMicrosoftPdfPrinter(dialog.PrintQueue))
        {
            SaveThroughPdfPrinter(_pages, dialog.PrintQueue.FullName, _fileName, this);
            return;
        }

        dialog.PrintDocument(BuildDocument(_pages).DocumentPaginator, _jobName);
    }

    /// <summary>Prints a document's A4 pages to a specific queue directly (register behaviour, no dialog).</summary>
    public static void PrintPages(IReadOnlyList<BitmapSource> pages, string jobName, string printerName, string? fileName = null)
    {
        // Only the first queue whose full or short name matches case-insensitively is kept. Every
        // other enumerated queue is disposed inside the loop, and the kept one is disposed in the
        // finally block.
        PrintQueue? queue = null;
        using var server = new LocalPrintServer();
        var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
        try
        {
            foreach (var candidate in queues)
            {
                if (queue is null &&
                    (string.Equals(candidate.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(candidate.Name, printerName, StringComparison.OrdinalIgnoreCase)))
                {
                    queue = candidate;
                }
                else
                {
                    candidate.Dispose();
                }
            }
            if (queue is null)
                throw new InvalidOperationException($"The A4 printer \"{printerName}\" was not found - check Settings > Printer Settings.");

            if (IsMicrosoftPdfPrinter(queue))
            {
                // With no file name the job name is suggested. The save dialog is owned by the
                // main window when there is one, otherwise it is shown unowned.
                SaveThroughPdfPrinter(pages, queue.FullName, string.IsNullOrWhiteSpace(fileName) ? jobName : fileName, System.Windows.Application.Current?.MainWindow);
                return;
            }

            new WindowsPrintDialog { PrintQueue = queue }.PrintDocument(BuildDocument(pages).DocumentPaginator, jobName);
        }
        finally
        {
            queue?.Dispose();
        }
    }

    public static bool IsMicrosoftPdfPrinter(PrintQueue? queue)
    {
        if (queue is null) return false;
        // The queue name is checked first and the driver name only when that fails. An exception
        // while reading the driver counts as not a PDF printer.
        if (queue.FullName.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)) return true;
        try { return string.Equals(queue.QueueDriver?.Name, "Microsoft Print To PDF", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static string SafeFileName(string name)
    {
        // Each invalid file-name character becomes '-', then surrounding spaces and dots are
        // trimmed; for example "  Inv: 12/3. " becomes "Inv- 12-3".
        var chars = (name ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray();
        var cleaned = new string(chars).Trim(' ', '.');
        // A name left empty after trimming (null, blank, or only dots and spaces) becomes
        // "Invoice"; longer names are cut to 120 characters.
        if (cleaned.Length == 0) cleaned = "Invoice";
        return cleaned.Length <= 120 ? cleaned : cleaned[..120];
    }

    private static void SaveThroughPdfPrinter(IReadOnlyList<BitmapSource> pages, string printerName, string fileName, Window? owner)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PDF Document (*.pdf)|*.pdf",
            FileName = SafeFileName(fileName) + ".pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true
        };
        // Cancelling the save dialog ends the job with nothing written.
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return;
        WriteThroughPrinter(pages, printerName, dialog.FileName);
    }

    /// <summary>Renders A4 pages straight to the printer with GDI - full page, no shrunken WPF print-title strip.</summary>
    public static void WriteThroughPrinter(IReadOnlyList<BitmapSource> pages, string printerName, string path)
    {
        // All pages are converted up front so the PrintPage handler can index them, and the
        // finally block disposes them even if printing throws.
        var images = pages.Select(ToDrawingBitmap).ToList();
        try
        {
            using var document = new PrintDocument { DocumentName = Path.GetFileNameWithoutExtension(path) };
            document.PrinterSettings.PrinterName = printerName;
            // PrintToFile together with PrintFileName sends the job's output to the chosen path.
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = path;
            document.PrintController = new StandardPrintController();
            // "Microsoft Print To PDF" prefers Letter over A4 even with an explicit A4 selection -
            // pin the paper to the standard A4 entry so the page comes out full-bleed.
            var a4 = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4);
            if (a4 is not null) document.DefaultPageSettings.PaperSize = a4;
            // Orientation follows the first image only: landscape when it is wider than tall; an
            // empty list stays portrait.
            document.DefaultPageSettings.Landscape = images.Count > 0 && images[0].Width > images[0].Height;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            int index = 0;
            document.PrintPage += (_, e) =>
            {
                var g = e.Graphics!;
                // Offsetting by the negative hard margins moves the origin to the physical paper
                // edge, so the image covers the whole page bounds.
                var bounds = new RectangleF(-e.PageSettings!.HardMarginX, -e.PageSettings.HardMarginY,
                    e.PageBounds.Width, e.PageBounds.Height);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(images[index], bounds);
                index++;
                // PrintPage is raised once per page, so the index advances each time and
                // HasMorePages turns false after the last image.
                e.HasMorePages = index < images.Count;
            };
            document.Print();
        }
        finally
        {
            foreach (var image in images)
                image.Dispose();
        }
    }

    private static Bitmap ToDrawingBitmap(BitmapSource source)
    {
        // Round-trips the WPF bitmap through an in-memory PNG. The decoded image is copied into a
        // fresh Bitmap because a GDI+ bitmap loaded from a stream needs that stream kept open, and
        // both the stream and the decoded copy are disposed on return.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        using var decoded = new Bitmap(stream);
        return new Bitmap(decoded);
    }

    private static FixedDocument BuildDocument(IEnumerable<BitmapSource> pages)
    {
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(A4WidthDip, A4HeightDip);

        foreach (var source in pages)
        {
            // A page wider than tall swaps the box to 1122.52 × 793.70 so it is laid out
            // landscape; Stretch.Uniform keeps the image's aspect ratio inside that box.
            double width = source.PixelWidth > source.PixelHeight ? A4HeightDip : A4WidthDip;
            double height = source.PixelWidth > source.PixelHeight ? A4WidthDip : A4HeightDip;

            var page = new FixedPage
            {
                Width = width,
                Height = height,
                Background = Brushes.White
            };

            page.Children.Add(new Image
            {
                Source = source,
                Width = width,
                Height = height,
                Stretch = Stretch.Uniform
            });

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }

        return document;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
