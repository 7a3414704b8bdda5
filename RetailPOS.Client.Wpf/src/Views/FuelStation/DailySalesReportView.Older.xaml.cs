/*
 * Builds each statement section grid's columns at runtime from that section's report result. It
 * also marks the totals row and sends mouse-wheel scrolling to the outer scroller. Each handler
 * acts only when the grid's DataContext is a FuelStatementSection.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;
using RetailPOS.Client.Wpf.Views.Reports;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class DailySalesReportView : UserControl
{
    public DailySalesReportView() => InitializeComponent();

    /// <summary>Builds each statement section grid's columns from its report result once it is loaded.</summary>
    private void SectionGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not FuelStatementSection section) return;

        // Loaded can fire again when the grid re-enters the visual tree, and clearing first keeps
        // the columns from doubling.
        grid.Columns.Clear();
        var result = section.Result;
        for (int c = 0; c < result.Columns.Count; c++)
        {
            var col = result.Columns[c];
            var cellStyle = new Style(typeof(TextBlock));
            if (ReportFormat.IsNumeric(col.Kind))
                cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

            // With 2 headers and 4 columns, columns 2 and 3 show their keys. The "[c]" binding
            // indexes each row item by position, so rows must hold their cells in column order. A
            // fixed width of 260 applies only to text columns when the result has at most three
            // columns.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = c < section.Headers.Count ? section.Headers[c] : col.Key,
                Binding = new System.Windows.Data.Binding($"[{c}]")
                {
                    Converter = new ReportCellConverter(col.Kind, code => code),
                },
                ElementStyle = cellStyle,
                Width = col.Kind == ReportColumnKind.Text && result.Columns.Count <= 3
                    ? new DataGridLength(260)
                    : DataGridLength.Auto,
                MinWidth = ReportFormat.IsNumeric(col.Kind) ? 110 : 60,
            });
        }
    }

    /// <summary>Bolds and shades the totals row (always the last row) of each grouped statement section.</summary>
    private void SectionGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not FuelStatementSection section) return;

        // The last row counts as totals only if it is the same object as the section's final grid
        // row.
        bool isTotals = section.HasTotals && section.GridRows.Count > 0
            && ReferenceEquals(e.Row.Item, section.GridRows[^1]);
        e.Row.FontWeight = isTotals ? FontWeights.Bold : FontWeights.Normal;
        // Row containers can be reused, so non-totals rows clear the background and reset the
        // weight instead of keeping them.
        if (isTotals)
            e.Row.SetResourceReference(Control.BackgroundProperty, "SurfaceAltBrush");
        else
            e.Row.ClearValue(Control.BackgroundProperty);
    }

    private void SectionGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Handling the wheel stops the inner grid from scrolling and moves the outer Scroller by
        // the delta. A delta of 120 lowers the offset by 120, which scrolls up.
        e.Handled = true;
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - e.Delta);
    }
}
