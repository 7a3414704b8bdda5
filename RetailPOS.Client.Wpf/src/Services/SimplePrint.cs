using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Plain paper printouts of the station screens (blank sheets, rosters, returns, tickets, the
/// price board): a title, a ruled table and an optional footer, sent through the print dialog.
/// </summary>
public static class SimplePrint
{
    /// <summary>Prints a title, a table with a header row, and an optional footer line.</summary>
    public static void Table(string title, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows, string? footer = null)
    {
        var doc = NewDocument(title);
        var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5) };
        foreach (var _ in headers)
            table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        group.Rows.Add(Row(headers, bold: true));
        foreach (var row in rows)
            group.Rows.Add(Row(row, bold: false));
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
        if (!string.IsNullOrWhiteSpace(footer))
            doc.Blocks.Add(new Paragraph(new Run(footer)) { Margin = new Thickness(0, 16, 0, 0) });
        Send(doc, title);
    }

    /// <summary>Prints a board of large lines, one for each row (its cells side by side).</summary>
    public static void Board(string title, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var doc = NewDocument(title);
        foreach (var row in rows)
            doc.Blocks.Add(new Paragraph(new Run(string.Join("   ", row))) { FontSize = 36, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 8) });
        Send(doc, title);
    }

    private static FlowDocument NewDocument(string title)
    {
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 12, PagePadding = new Thickness(40), ColumnWidth = double.PositiveInfinity };
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 18, FontWeight = FontWeights.Bold });
        return doc;
    }

    private static TableRow Row(IReadOnlyList<string> cells, bool bold)
    {
        var row = new TableRow();
        foreach (var text in cells)
        {
            var cell = new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(2) })
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0.5),
            };
            if (bold) cell.FontWeight = FontWeights.Bold;
            row.Cells.Add(cell);
        }
        return row;
    }

    private static void Send(FlowDocument doc, string title)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
    }
}
