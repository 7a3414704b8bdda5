/*
 * Setting the attached Title on a DataGrid gives it a right-click menu with Print and Export
 * entries, and shows a gray hint over the grid while it has no real rows. Both exports go through
 * Read, which turns the grid's visible exportable columns, in display order, into header strings
 * and one string array per row, with values formatted by Text. ExportCsv asks for a file name,
 * writes those strings as CSV, then tries to open the file. BuildDocument lays the same strings
 * out as a FlowDocument table, and Print sends that table to the printer the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>
/// DataGrid export helpers. Any grid with a Title gets:
/// - right-click Print / Export-to-Excel on its body (CSV, UTF-8 with BOM, opened after saving),
/// - an empty-list overlay ("no records yet") while it has no rows.
/// </summary>
public static class GridExport
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
        "Title", typeof(string), typeof(GridExport), new PropertyMetadata(null, OnTitleChanged));

    public static string? GetTitle(DependencyObject obj) => (string?)obj.GetValue(TitleProperty);
    public static void SetTitle(DependencyObject obj, string? value) => obj.SetValue(TitleProperty, value);

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only DataGrids are wired, and only once: a grid that already has a ContextMenu,
        // including one added by an earlier Title change, is skipped, so a later Title change only
        // alters the text read at click time.
        if (d is not DataGrid grid || grid.ContextMenu != null)
        {
            return;
        }

        var loc = LocalizationService.Current;
        var printItem = new MenuItem { Header = loc?["Grid.Print"] ?? "Print..." };
        // The title is read when the item is clicked, not taken from e.NewValue, so the menu
        // always uses the current title.
        printItem.Click += (_, _) => Print(grid, GetTitle(grid));
        var excelItem = new MenuItem { Header = loc?["Grid.Export"] ?? "Export to Excel..." };
        excelItem.Click += (_, _) => ExportCsv(grid, GetTitle(grid));
        grid.ContextMenu = new ContextMenu { Items = { printItem, excelItem } };

        // Loaded, visibility changes and item changes all recheck the hint, so it appears or
        // disappears as rows come and go or the grid is shown or hidden.
        grid.Loaded += (_, _) => UpdateEmpty(grid);
        grid.IsVisibleChanged += (_, _) => UpdateEmpty(grid);
        ((System.Collections.Specialized.INotifyCollectionChanged)grid.Items).CollectionChanged += (_, _) => UpdateEmpty(grid);
    }

    private static void UpdateEmpty(DataGrid grid)
    {
        // When the grid has no adorner layer yet, nothing is drawn, and one of the later events
        // tries again.
        var layer = AdornerLayer.GetAdornerLayer(grid);
        if (layer == null)
        {
            return;
        }

        var existing = layer.GetAdorners(grid)?.OfType<EmptyListAdorner>().FirstOrDefault();
        // An editable grid's new-item placeholder row alone still counts as empty. A hidden grid
        // never counts as empty, so its hint is removed.
        var empty = grid.IsVisible && (grid.Items.Count == 0 || (grid.Items.Count == 1 && ReferenceEquals(grid.Items[0], CollectionView.NewItemPlaceholder)));
        // A hint is added only when none exists, so repeated events never stack two of them.
        if (empty && existing == null)
        {
            layer.Add(new EmptyListAdorner(grid, LocalizationService.Current?["Grid.Empty"] ?? "No records yet."));
        }
        else if (!empty && existing != null)
        {
            layer.Remove(existing);
        }
    }

    private sealed class EmptyListAdorner : Adorner
    {
        private readonly string _text;
        public EmptyListAdorner(UIElement element, string text) : base(element) => _text = text;

        protected override void OnRender(DrawingContext dc)
        {
            // The hint ignores the mouse, so right-clicks still reach the grid and its menu.
            IsHitTestVisible = false;
            var size = AdornedElement.RenderSize;
            var text = new FormattedText(_text, System.Globalization.CultureInfo.CurrentUICulture, ((FrameworkElement)AdornedElement).FlowDirection,
                new Typeface("Segoe UI"), 12, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The text is centred across the grid but never starts left of 8. For example, a grid
            // 400 wide with text 80 wide gives x = 160. It sits at half the height, but no lower
            // than 44 from the top.
            dc.DrawText(text, new Point(Math.Max(8, (size.Width - text.Width) / 2), Math.Min(size.Height / 2, 44)));
        }
    }

    public static (List<string> Headers, List<string[]> Rows) Read(DataGrid grid)
    {
        // Bound columns and template columns that have a clipboard binding are exported if
        // visible. They are ordered by DisplayIndex, so columns the user reordered come out as
        // shown on screen.
        var columns = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible && (c is DataGridBoundColumn || (c is DataGridTemplateColumn t && t.ClipboardContentBinding != null)))
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        var headers = columns.Select(c => c.Header?.ToString() ?? string.Empty).ToList();
        var rows = new List<string[]>();
        foreach (var item in grid.Items)
        {
            if (ReferenceEquals(item, CollectionView.NewItemPlaceholder))
            {
                continue;
            }

            // Each cell uses the same value the grid would copy to the clipboard, so every row
            // array lines up with the headers.
            rows.Add(columns.Select(c => Text(c.OnCopyingCellClipboardContent(item))).ToArray());
        }

        return (headers, rows);
    }

    /// <summary>
    /// Decimals get two places with group separators in the current culture. Dates at midnight show
    /// the date only. True becomes a check mark and false an empty cell.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => string.Empty,
        decimal d => d.ToString("N2"),
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("d") : t.ToString("g"),
        bool b => b ? "✓" : "",
        _ => value.ToString() ?? string.Empty
    };

    public static void ExportCsv(DataGrid grid, string? title)
    {
        // A field that holds a comma, quote or newline is wrapped in quotes with inner quotes
        // doubled, so a"b becomes "a""b".
        static string Cell(string k) => k.Contains(',') || k.Contains('"') || k.Contains('\n') ? "\"" + k.Replace("\"", "\"\"") + "\"" : k;

        var (headers, rows) = Read(grid);
        // Characters not allowed in file names are removed from the title, for example
        // "Sales/Returns" becomes "SalesReturns", and today's date is added.
        var fileName = $"{string.Concat((title ?? "List").Split(Path.GetInvalidFileNameChars()))} {DateTime.Now:yyyy-MM-dd}.csv";
        var dialog = new SaveFileDialog { FileName = fileName, Filter = "Excel (CSV)|*.csv" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var lines = new System.Text.StringBuilder();
        // A non-blank title becomes the first line, above the header row.
        if (!string.IsNullOrWhiteSpace(title))
        {
            lines.AppendLine(Cell(title));
        }

        lines.AppendLine(string.Join(",", headers.Select(Cell)));
        foreach (var row in rows)
        {
            lines.AppendLine(string.Join(",", row.Select(Cell)));
        }

        // The UTF-8 byte order mark lets Excel read non-ASCII text, such as the check mark,
        // correctly.
        File.WriteAllText(dialog.FileName, lines.ToString(), new System.Text.UTF8Encoding(true));
        try
        {
            // Shell execute opens the file in whatever program is set up for .csv files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch
        {
            // the file is saved; opening it is best-effort
        }
    }

    /// <summary>Builds a FlowDocument table of the grid's rows for printing.</summary>
    public static FlowDocument BuildDocument(DataGrid grid, string? title)
    {
        var (headers, rows) = Read(grid);
        // An infinite ColumnWidth keeps the content in a single column across the page.
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 11, PagePadding = new Thickness(40), ColumnWidth = double.PositiveInfinity, FlowDirection = ((FrameworkElement)grid).FlowDirection };
        doc.Blocks.Add(new Paragraph(new Run(title ?? string.Empty)) { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        doc.Blocks.Add(new Paragraph(new Run(DateTime.Now.ToString("g"))) { FontSize = 9, Foreground = Brushes.Gray });

        var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
        // There is one TableColumn per header. Every row has the same cell count, because Read
        // builds headers and rows from one column list.
        foreach (var _ in headers)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        var head = new TableRow { Background = Brushes.Gainsboro, FontWeight = FontWeights.SemiBold };
        foreach (var h in headers)
        {
            head.Cells.Add(new TableCell(new Paragraph(new Run(h))) { Padding = new Thickness(3), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) });
        }

        group.Rows.Add(head);
        foreach (var row in rows)
        {
            var r = new TableRow();
            foreach (var cell in row)
            {
                r.Cells.Add(new TableCell(new Paragraph(new Run(cell))) { Padding = new Thickness(3), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0.5) });
            }

            group.Rows.Add(r);
        }

        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
        return doc;
    }

    public static void Print(DataGrid grid, string? title)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The document is built only after the dialog is confirmed, so cancelling skips that work.
        var doc = BuildDocument(grid, title);
        // Sizing the page to the chosen printer's printable area makes pagination fit that
        // printer.
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, title ?? "List");
    }
}
