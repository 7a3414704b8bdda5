/*
 * Turns a queue of products into label stickers, both as a live preview image and as printed XPS
 * pages. When the DataContext changes, the view subscribes to the view model's property and queue
 * changes so that the preview is redrawn. BuildStickerVisual draws each sticker in one of two
 * ways: from a user-defined custom layout of positioned elements, or from a fixed stacked layout
 * where FitLines drops low-priority text lines and shrinks the rest to fit. Printing reuses the
 * same visual, shifted by a per-printer offset, and writes one page per copy in a single batch.
 * All millimetre sizes are converted to device-independent units through DiuPerMm.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Input;
using System.Linq;

using System.Windows.Controls;
using RetailPOS.Client.Wpf.Barcoding;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.ViewModels.Products;


namespace RetailPOS.Client.Wpf.Views.Products;

public partial class BarcodeStickerView : UserControl
{
    /// <summary>
    /// 96 DIU per inch divided by 25.4 mm per inch gives about 3.78 DIU per mm, so a 50 mm label is
    /// about 189 DIU wide.
    /// </summary>
    private const double DiuPerMm = 96.0 / 25.4;

    public BarcodeStickerView()
    {
        InitializeComponent();
        // This handler runs on every DataContext change. Setting the context to null or to a
        // non-view-model falls through to the final refresh, which clears the preview.
        DataContextChanged += (_, e) =>
        {
            // Detach the previous view model's property subscription before reacting.
            if (e.OldValue is BarcodeStickerViewModel oldVm)
            {
                oldVm.PropertyChanged -= Vm_PropertyChanged;
            }

            if (e.NewValue is BarcodeStickerViewModel newVm)
            {
                newVm.PropertyChanged += Vm_PropertyChanged;
                // Adding or removing queue items also repaints, because the preview shows
                // whichever item is first in the queue.
                newVm.Queue.CollectionChanged += (_, _) => RefreshCustomPreview(newVm);
            }

            RefreshCustomPreview(e.NewValue as BarcodeStickerViewModel);
        };
    }

    /// <summary>
    /// Every property change triggers a full re-render, including ones unrelated to layout such as
    /// StatusMessage.
    /// </summary>
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any view-model change may affect the custom-layout preview, so repaint it.
        if (sender is BarcodeStickerViewModel vm)
        {
            RefreshCustomPreview(vm);
        }
    }

    /// <summary>
    /// Renders the first queued item's sticker - same <see cref="BuildStickerVisual"/> used
    /// for printing - into the custom-layout preview image, at the configured label size,
    /// nothing printed. Clears the preview whenever the custom layout is off, or the queue
    /// is empty.
    /// </summary>
    private void RefreshCustomPreview(BarcodeStickerViewModel? vm)
    {
        // A custom-layout preview only makes sense with at least one item to draw.
        if (vm == null || !vm.UseCustomLayout || vm.Queue.Count == 0)
        {
            CustomPreviewImage.Source = null;
            return;
        }

        double widthDiu = vm.EffectiveSize.WidthMm * DiuPerMm;
        double heightDiu = vm.EffectiveSize.HeightMm * DiuPerMm;
        // A non-positive size returns without clearing, so the previous image stays on screen.
        // RenderTargetBitmap also cannot take a zero pixel size.
        if (widthDiu <= 0 || heightDiu <= 0)
        {
            return;
        }

        var visual = BuildStickerVisual(vm.Queue[0], vm, widthDiu, heightDiu);
        // At 96 DPI, one DIU is one pixel. Ceiling rounds up so the whole label is covered: 50 mm
        // is 188.98 DIU, which becomes 189 pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(widthDiu), (int)Math.Ceiling(heightDiu), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        CustomPreviewImage.Source = bitmap;
    }

    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the search, so a scanner that sends Enter after the code works
        // the same as typing it.
        if (e.Key != Key.Enter) return;
        if (DataContext is not BarcodeStickerViewModel vm) return;
        await vm.SearchCommand.ExecuteAsync(null);
    }

    private void SizeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;

        // Commit the typed value on Enter instead of waiting for the binding to update.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Selecting the text lets the next typed value replace it outright.
        tb.SelectAll();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BarcodeStickerViewModel vm)
        {
            return;
        }

        // When validation fails, nothing is sent to the printer.
        if (!vm.ValidateReadyToPrint())
        {
            return;
        }

        try
        {
            PrintQueueItems(vm);

            // The status is set only after every page has been written without throwing. Failures
            // from the print server, the queue lookup or rendering all land in the catch below.
            vm.StatusMessage = $"Sent {vm.TotalLabelCount} label(s) to {vm.SelectedPrinter}.";
        }
        catch (Exception ex)
        {
            vm.StatusMessage = $"Print failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Renders queued labels to the selected printer as XPS pages, one page per copy.
    /// Each page uses the driver default ticket with the label size requested.
    /// </summary>
    private void PrintQueueItems(BarcodeStickerViewModel vm)
    {
        double widthDiu = vm.EffectiveSize.WidthMm * DiuPerMm;
        double heightDiu = vm.EffectiveSize.HeightMm * DiuPerMm;

        var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(vm.SelectedPrinter);
        var ticket = queue.DefaultPrintTicket;
        // PageMediaSize takes 1/96-inch units, which are the same as DIU, so the converted sizes
        // apply directly.
        ticket.PageMediaSize = new PageMediaSize(widthDiu, heightDiu);

        var writer = PrintQueue.CreateXpsDocumentWriter(queue);
        // The same ticket is passed as both the document-sequence ticket and the document ticket.
        var collator = writer.CreateVisualsCollator(ticket, ticket);
        // Every page goes into one print job between BeginBatchWrite and EndBatchWrite.
        collator.BeginBatchWrite();
        foreach (var item in vm.Queue)
        {
            // The visual is built once per item and reused for all of that item's copies.
            var stickerVisual = ApplyPrintOffset(BuildStickerVisual(item, vm, widthDiu, heightDiu),
                    vm.PrintOffsetXMm, vm.PrintOffsetYMm);
            // An item with zero or negative Copies contributes no pages.
            for (int copy = 0; copy < item.Copies; copy++)
            {
                // Each Write call adds a page to the same print job with the same ticket.
                collator.Write(stickerVisual, ticket);
            }
        }
        collator.EndBatchWrite();
    }

    /// <summary>
    /// Wraps a sticker visual in a content-shift transform for compensating a printer
    /// whose driver keeps adding its own margin - the sticker drawing (page/content
    /// placement) is untouched. 0 returns the original visual untouched.
    /// </summary>
    public static DrawingVisual ApplyPrintOffset(DrawingVisual sticker, double offsetXMm, double offsetYMm)
    {
        // Offsets within 0.0001 mm of zero count as no offset and skip the extra visual.
        if (Math.Abs(offsetXMm) < 0.0001 && Math.Abs(offsetYMm) < 0.0001)
        {
            return sticker;
        }

        var shifted = new DrawingVisual();
        using (var context = shifted.RenderOpen())
        {
            // A positive offset moves content right and down, and a negative one moves it left and
            // up. For example, 1.5 mm becomes about 5.67 DIU.
            context.PushTransform(new TranslateTransform(offsetXMm * DiuPerMm, offsetYMm * DiuPerMm));
            context.DrawDrawing(sticker.Drawing);
            context.Pop();
        }

        return shifted;
    }

    /// <summary>
    /// A higher Priority number means a line is dropped sooner when space runs out. Price (0)
    /// survives longest and company name (5) is dropped first. AboveBarcode lines are drawn before
    /// the barcode.
    /// </summary>
    private sealed record StickerLine(string Text, double NominalFontPt, bool Bold, TextAlignment Align, int Priority,
        bool Gray = false, bool AboveBarcode = false);

    private static DrawingVisual BuildStickerVisual(StickerQueueItem item, BarcodeStickerViewModel vm,
        double widthDiu, double heightDiu)
    {
        var visual = new DrawingVisual();
        // The context is closed in the finally block, so content is committed even on the early
        // return for the custom layout.
        var context = visual.RenderOpen();
        try
        {
            // The white background covers the full label in both layouts.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, widthDiu, heightDiu));

            // A custom layout with no elements falls through to the default stacked layout.
            if (vm.UseCustomLayout && vm.CustomLayout.Count > 0)
            {
                DrawCustomLayout(context, item, vm, VisualTreeHelper.GetDpi(visual).PixelsPerDip);
                return visual;
            }

            // The margin is the smaller of 2 mm and 6% of the height. On a 25 mm (94.49 DIU)
            // label, 7.56 versus 5.67 gives 5.67 DIU.
            double margin = Math.Min(2 * DiuPerMm, heightDiu * 0.06);
            double contentWidth = Math.Max(widthDiu - margin * 2, 1);
            double pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
            // The barcode is capped at 6 mm (or half the label) but never drops below
            // 35% of the label height.
            double desiredBarcodeHeight = Math.Min(6 * DiuPerMm, heightDiu * 0.5);
            // On the 25 mm label, the desired height is min(22.68, 47.24) = 22.68, but the 35%
            // floor of 33.07 DIU wins (about 8.75 mm).
            double barcodeHeight = Math.Max(heightDiu * 0.35, desiredBarcodeHeight);
            // This is the vertical gap in DIU between stacked items.
            const double spacing = 2;

            var lines = new List<StickerLine>();
            if (vm.ShowProductName)
            {
                lines.Add(new StickerLine(item.Product.Name, 9, false, TextAlignment.Left, 1, AboveBarcode: true));
            }
            if (vm.ShowBarcodeText)
            {
                lines.Add(new StickerLine(item.Product.Barcode, 7, false, TextAlignment.Center, 3));
            }
            if (vm.ShowPrice)
            {
                lines.Add(new StickerLine(FormatPrice(item.Product.SalePrice), 10, true, TextAlignment.Center, 0));
            }
            if (vm.ShowExpiryDate && !string.IsNullOrWhiteSpace(item.ExpiryDate))
            {
                lines.Add(new StickerLine($"EXP: {item.ExpiryDate}", 7, false, TextAlignment.Center, 2));
            }
            if (vm.ShowManufacturingDate && !string.IsNullOrWhiteSpace(item.ManufacturingDate))
            {
                lines.Add(new StickerLine($"MFG: {item.ManufacturingDate}", 7, false, TextAlignment.Center, 4));
            }
            if (vm.ShowCompanyName && !string.IsNullOrWhiteSpace(vm.CompanyName))
            {
                lines.Add(new StickerLine(vm.CompanyName, 6, false, TextAlignment.Center, 5, Gray: true));
            }

            // Two spacings are reserved: one after the top line and one after the barcode. On the
            // 25 mm label: 94.49 - 11.34 - 33.07 - 4 leaves 46.08 DIU for text.
            double availableForText = Math.Max(heightDiu - margin * 2 - barcodeHeight - spacing * 2, 0);
            (var texts, _) = FitLines(lines, contentWidth, availableForText, pixelsPerDip, spacing);

            double y = margin;

            // The line marked to sit above the barcode (the product name) is drawn first.
            var companyTop = texts.FirstOrDefault(t => t.Line.AboveBarcode);
            if (companyTop.Text != null)
            {
                context.DrawText(companyTop.Text, new Point(margin, y));
                y += companyTop.Text.Height + spacing;
            }

            // If the renderer returns null, no barcode is drawn and the following text moves up
            // into its place.
            var barcodeImage = Barcoding.BarcodeRenderer.Render(item.Product.Barcode, contentWidth, barcodeHeight);
            if (barcodeImage != null)
            {
                context.DrawImage(barcodeImage, new Rect(margin, y, contentWidth, barcodeHeight));
                y += barcodeHeight + spacing;
            }

            // The remaining lines keep their add order, each placed below the previous one by its
            // measured height plus spacing.
            foreach (var (_, formatted) in texts.Where(t => !t.Line.AboveBarcode))
            {
                context.DrawText(formatted, new Point(margin, y));
                y += formatted.Height + spacing;
            }
        }
        finally
        {
            context.Close();
        }

        return visual;
    }

    private static void DrawCustomLayout(DrawingContext context, StickerQueueItem item, BarcodeStickerViewModel vm, double pixelsPerDip)
    {
        // Elements are drawn in list order, so later elements paint over earlier ones. Positions
        // are millimetres from the label's top-left corner.
        foreach (var element in vm.CustomLayout)
        {
            if (!IsElementEnabled(element, item, vm))
            {
                continue;
            }

            double x = element.XMm * DiuPerMm;
            double y = element.YMm * DiuPerMm;
            // Width and height are floored at 1 DIU so that the barcode renderer and MaxTextWidth
            // never get zero.
            double width = Math.Max(element.WidthMm * DiuPerMm, 1);
            double height = Math.Max(element.HeightMm * DiuPerMm, 1);
            // Taking the angle modulo 360 treats 360 or 720 as unrotated. In C# -90 % 360 is -90,
            // which still counts as rotated.
            bool rotated = Math.Abs(element.RotationDegrees % 360) > 0.01;

            if (rotated)
            {
                // Barcodes rotate about their centre, while text rotates about its top-left anchor
                // point.
                double centerX = element.Kind == StickerElementKind.Barcode ? x + width / 2 : x;
                double centerY = element.Kind == StickerElementKind.Barcode ? y + height / 2 : y;
                context.PushTransform(new RotateTransform(element.RotationDegrees, centerX, centerY));
            }

            if (element.Kind == StickerElementKind.Barcode)
            {
                var barcodeImage = Barcoding.BarcodeRenderer.Render(item.Product.Barcode, width, height);
                if (barcodeImage != null)
                {
                    context.DrawImage(barcodeImage, new Rect(x, y, width, height));
                }
            }
            else
            {
                string text = ElementText(element, item, vm);
                if (!string.IsNullOrEmpty(text))
                {
                    // Font size is floored at 4 pt and converted to DIU by 96/72, so 9 pt becomes
                    // 12 DIU. Text is kept to one line and trimmed with an ellipsis at the element
                    // width; the element height does not clip it.
                    var formatted = new FormattedText(
                        text,
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new System.Windows.Media.FontFamily(element.FontFamily),
                            FontStyles.Normal, element.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                        Math.Max(element.FontPt, 4) * 96.0 / 72.0,
                        ColorToBrush(element.Color),
                        pixelsPerDip)
                    {
                        MaxTextWidth = width,
                        TextAlignment = AlignToTextAlignment(element.Align),
                        Trimming = TextTrimming.CharacterEllipsis,
                        MaxLineCount = 1
                    };
                    context.DrawText(formatted, new Point(x, y));
                }
            }

            // This Pop pairs with the PushTransform above so that rotation does not carry over to
            // the next element.
            if (rotated)
            {
                context.Pop();
            }
        }
    }

    /// <summary>
    /// Colour names not matched here, including null, fall back to black.
    /// </summary>
    private static Brush ColorToBrush(string? color) => color switch
    {
        "Gray" => Brushes.Gray,
        "Red" => Brushes.Red,
        "Blue" => Brushes.Blue,
        "Green" => Brushes.Green,
        _ => Brushes.Black
    };

    /// <summary>
    /// Null or unrecognised alignment values fall back to Left.
    /// </summary>
    private static TextAlignment AlignToTextAlignment(string? align) => align switch
    {
        "Center" => TextAlignment.Center,
        "Right" => TextAlignment.Right,
        _ => TextAlignment.Left
    };

    /// <summary>
    /// These conditions mirror the ones used by the default layout, so a field hidden there is
    /// hidden in custom layouts too. Unknown kinds are never drawn.
    /// </summary>
    private static bool IsElementEnabled(StickerLayoutElement element, StickerQueueItem item, BarcodeStickerViewModel vm)
        => element.Kind switch
        {
            StickerElementKind.ProductName => vm.ShowProductName,
            StickerElementKind.Barcode => true,
            StickerElementKind.BarcodeText => vm.ShowBarcodeText,
            StickerElementKind.Price => vm.ShowPrice,
            StickerElementKind.ExpiryDate => vm.ShowExpiryDate && !string.IsNullOrWhiteSpace(item.ExpiryDate),
            StickerElementKind.ManufacturingDate => vm.ShowManufacturingDate && !string.IsNullOrWhiteSpace(item.ManufacturingDate),
            StickerElementKind.CompanyName => vm.ShowCompanyName && !string.IsNullOrWhiteSpace(vm.CompanyName),
            StickerElementKind.CustomText => !string.IsNullOrWhiteSpace(element.CustomText),
            _ => false
        };

    /// <summary>
    /// This is only reached for enabled non-barcode elements, because DrawCustomLayout checks
    /// IsElementEnabled first and handles barcodes separately.
    /// </summary>
    private static string ElementText(StickerLayoutElement element, StickerQueueItem item, BarcodeStickerViewModel vm)
        => element.Kind switch
        {
            StickerElementKind.ProductName => item.Product.Name,
            StickerElementKind.BarcodeText => item.Product.Barcode,
            StickerElementKind.Price => FormatPrice(item.Product.SalePrice),
            StickerElementKind.ExpiryDate => $"EXP: {item.ExpiryDate}",
            StickerElementKind.ManufacturingDate => $"MFG: {item.ManufacturingDate}",
            StickerElementKind.CompanyName => vm.CompanyName,
            StickerElementKind.CustomText => element.CustomText ?? string.Empty,
            _ => string.Empty
        };

    /// <summary>
    /// N2 uses the current culture: two decimals with group separators, so 1234.5 shows as
    /// "1,234.50" under en-US, prefixed by the symbol and a space.
    /// </summary>
    private static string FormatPrice(decimal price)
        => $"{CurrencyDisplay.Symbol} {price:N2}";

    /// <summary>
    /// Picks the largest subset (dropping lowest-priority lines first) whose combined line
    /// heights fit, then scales the survivors down together if needed (down to 60% of
    /// nominal) until the whole block fits. Scaling never grows past 100%, so a tall
    /// landscape label keeps its full size. Returns the survivors and the scale applied.
    /// </summary>
    private static (List<(StickerLine Line, FormattedText Text)> Texts, double Scale) FitLines(
        List<StickerLine> lines, double contentWidth, double availableHeight, double pixelsPerDip, double spacing)
    {
        // The text is measured in Segoe UI at NominalFontPt times scale, floored at 4 pt. For
        // example, 10 pt at scale 0.6 is 6 pt, which is 8 DIU.
        FormattedText Measure(StickerLine line, double scale) => new(
            line.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal,
                line.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(line.NominalFontPt * scale, 4) * 96.0 / 72.0,
            line.Gray ? Brushes.Gray : Brushes.Black,
            pixelsPerDip)
        {
            MaxTextWidth = contentWidth,
            TextAlignment = line.Align,
            Trimming = TextTrimming.CharacterEllipsis,
            MaxLineCount = 1
        };

        // The sum is the line heights plus one spacing between each adjacent pair: three lines add
        // two gaps.
        double CombinedHeight(IReadOnlyCollection<StickerLine> set, double scale)
            => set.Count == 0 ? 0 : set.Sum(l => Measure(l, scale).Height) + spacing * Math.Max(set.Count - 1, 0);

        var working = new List<StickerLine>(lines);
        // Fit is tested at the minimum scale of 0.6. If even the smallest size overflows, the
        // highest-Priority-number line is removed; OrderByDescending is stable, so on ties the
        // earliest such line goes.
        while (working.Count > 0 && CombinedHeight(working, 0.6) > availableHeight)
        {
            working.Remove(working.OrderByDescending(l => l.Priority).First());
        }

        // When no single line fits, no text is drawn and the reported scale is 1.0.
        if (working.Count == 0)
        {
            return (new List<(StickerLine Line, FormattedText Text)>(), 1.0);
        }

        double scaleToUse = 0.6;
        if (CombinedHeight(working, 1.0) <= availableHeight)
        {
            scaleToUse = 1.0;
        }
        else
        {
            // Twelve halvings narrow the 0.4 interval to about 0.0001. lo starts at 0.6, which is
            // known to fit, and only moves to scales that fit, so the result always fits.
            double lo = 0.6, hi = 1.0;
            for (int iter = 0; iter < 12; iter++)
            {
                double mid = (lo + hi) / 2;
                if (CombinedHeight(working, mid) <= availableHeight) lo = mid; else hi = mid;
            }
            scaleToUse = lo;
        }

        // Filtering the original list rather than working keeps the lines in their add order for
        // drawing.
        var texts = lines.Where(working.Contains).Select(l => (Line: l, Text: Measure(l, scaleToUse))).ToList();
        return (texts, scaleToUse);
    }
}
