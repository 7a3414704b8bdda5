/*
 * Makes QR code images from text payloads and prints them as a sheet of labelled stickers. Image
 * renders a payload at 8 pixels per module with error correction M into a frozen bitmap. Print
 * asks the user for a printer, lays the items out three per row in a flow document table, each
 * cell holding the item's QR image with its name beneath, and sends the document to the chosen
 * printer; cancelling the dialog prints nothing.
 */
using QRCoder;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RetailPOS.Client.Wpf.Services;

public static class QrStickers
{
    public static BitmapImage Image(string payload)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var bytes = new PngByteQRCode(data).GetGraphic(8);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(bytes);
        // OnLoad decodes the PNG during EndInit, so the frozen bitmap no longer reads from the
        // stream.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    public static void Print(IReadOnlyList<(string Name, string Payload)> items)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        var doc = new FlowDocument
        {
            PagePadding = new Thickness(30),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight
        };
        var table = new Table { CellSpacing = 8 };
        for (var i = 0; i < 3; i++) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        TableRow? row = null;
        for (var i = 0; i < items.Count; i++)
        {
            // A new row starts at every third item, so items 0 to 2 fill the first row and 3 to 5
            // the second; a last row with one or two items leaves its other columns empty, and an
            // empty list adds no rows.
            if (i % 3 == 0) { row = new TableRow(); group.Rows.Add(row); }
            var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            panel.Children.Add(new System.Windows.Controls.Image
            {
                Source = Image(items[i].Payload), Width = 140, Height = 140
            });
            panel.Children.Add(new TextBlock
            {
                Text = items[i].Name,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Width = 160,
                FontSize = 12
            });
            // The ! holds because the first pass, with i at 0, always creates a row before this
            // line.
            row!.Cells.Add(new TableCell(new BlockUIContainer(panel))
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(6)
            });
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
        // The cast exposes the paginator that PrintDocument needs, and "QR stickers" is the print
        // job's description.
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "QR stickers");
    }
}
