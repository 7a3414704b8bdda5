/*
 * Builds each report section's grid columns when that grid loads, using the section's result
 * columns. It also bolds and shades the section's totals row and sends mouse-wheel scrolling from
 * the grids to the page scroller. Each handler does nothing unless the grid's DataContext is a
 * FuelStatementSection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;
using RetailPOS.Client.Wpf.Views.Reports;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class DailySalesReportView : UserControl
{
    public DailySalesReportView()
    {
        InitializeComponent();
    }

    private void SectionGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not FuelStatementSection section)
            return;

        // The columns are cleared first so that a grid loaded again does not end up with a second
        // set of columns.
        grid.Columns!.Clear();
        var result = section.Result;

        for (int i = 0; i < result.Columns.Count; i++)
        {
            var col = result.Columns[i];

            var cellStyle = new Style(typeof(TextBlock));
            // Cell text in numeric columns is right-aligned. All other kinds keep the default
            // alignment.
            if (ReportFormat.IsNumeric(col.Kind))
            {
                cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            }

            // Each column binds to index i of the row item, so column 2 reads item[2]. The header
            // comes from section.Headers when it has an entry at i, otherwise from the column key.
            // With two headers and three columns, the third column shows its key.
            grid.Columns!.Add(new DataGridTextColumn
            {
                Header = i < section.Headers.Count ? section.Headers[i] : col.Key,
                Binding = new Binding($"[{i}]")
                {
                    Converter = new ReportCellConverter(col.Kind, static code => code),
                },
                ElementStyle = cellStyle,
                // Text columns of sections with few columns (amounts-in-words)
                // get a real width so the wording has room; others auto-size.
                Width = col.Kind == ReportColumnKind.Text && result.Columns.Count <= 3
                    ? new DataGridLength(260)
                    : DataGridLength.Auto,
                MinWidth = ReportFormat.IsNumeric(col.Kind) ? 110 : 60,
            });
        }
    }

    // The totals row reads bold.
    private void SectionGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not FuelStatementSection section)
            return;

        // The totals row is the last grid row, matched by reference. When HasTotals is false or
        // there are no rows, every row is normal.
        var isTotals = section.HasTotals && section.GridRows.Count > 0
                       && ReferenceEquals(e.Row.Item, section.GridRows[^1]);
        // Both weight and background are set on every call, so a row loaded again keeps no
        // leftover totals styling.
        e.Row.FontWeight = isTotals ? FontWeights.Bold : FontWeights.Normal;
        if (isTotals)
            e.Row.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SurfaceAltBrush");
        else
            e.Row.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
    }

    // The grids sit inside the page scroller: hand the mouse wheel to it.
    private void SectionGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Marking the event handled stops the grid from consuming the wheel itself.
        e.Handled = true;
        // Delta is positive when the wheel turns up, so subtracting it moves the page up. One 120
        // notch shifts the offset by 120 units.
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - e.Delta);
    }
}
