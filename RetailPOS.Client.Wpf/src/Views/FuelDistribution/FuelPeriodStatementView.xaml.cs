using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;
using RetailPOS.Client.Wpf.Views.Reports;

namespace RetailPOS.Client.Wpf.Views.FuelDistribution;

/// <summary>The statement's sections cannot share one DataGrid (different column counts
/// and headers), so each section gets its own small, auto-sized DataGrid, built here from
/// that section's own <see cref="ReportResultDto"/>. Cells are formatted through
/// <see cref="ReportCellConverter"/>.</summary>
public partial class FuelPeriodStatementView : UserControl
{
    public FuelPeriodStatementView() => InitializeComponent();

    /// <summary>
    /// Builds the columns once the grid has its section as DataContext; if it has none, the grid is
    /// left as it is.
    /// </summary>
    private void SectionGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not FuelStatementSection section) return;
        // Loaded can fire again when the view is shown again, so clearing first stops the columns
        // being added twice.
        grid.Columns.Clear();

        var result = section.Result;
        for (var i = 0; i < result.Columns.Count; i++)
        {
            var def = result.Columns[i];
            var align = new Style(typeof(TextBlock));
            if (ReportFormat.IsNumeric(def.Kind))
                align.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

            // "[i]" binds by position, so each row must be indexable up to the column count. The
            // header falls back to the column key when there are fewer headers than columns.
            // Sections with three or fewer columns get a 320-wide text column and numeric columns
            // at least 160 wide, so narrow tables do not shrink to fit.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = i < section.Headers.Count ? section.Headers[i] : def.Key,
                Binding = new Binding($"[{i}]") { Converter = new ReportCellConverter(def.Kind, code => code) },
                ElementStyle = align,
                Width = def.Kind == ReportColumnKind.Text && result.Columns.Count <= 3
                    ? new DataGridLength(320) : DataGridLength.Auto,
                MinWidth = ReportFormat.IsNumeric(def.Kind) && result.Columns.Count <= 3 ? 160d : 60d,
            });
        }
    }

    /// <summary>TOTAL rows read as the summary they are — bold, over a soft surface.</summary>
    private void SectionGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not FuelStatementSection section) return;
        // Only the last row counts as a total, matched by reference, and only when HasTotals is
        // set.
        var isTotal = section.HasTotals && ReferenceEquals(e.Row.Item, section.GridRows[^1]);
        e.Row.FontWeight = isTotal ? FontWeights.Bold : FontWeights.Normal;
        // Rows can be reused, so the non-total branch must clear the background a total row may
        // have left.
        if (isTotal)
            e.Row.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SurfaceAltBrush");
        else
            e.Row.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
    }

    /// <summary>Nested DataGrids swallow wheel events -> scroll goes nowhere; forward to outer.</summary>
    private void SectionGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the event handled stops the inner grid from taking the wheel. A Delta of 120
        // (wheel up) lowers the offset by 120, which scrolls up.
        e.Handled = true;
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - e.Delta);
    }
}
