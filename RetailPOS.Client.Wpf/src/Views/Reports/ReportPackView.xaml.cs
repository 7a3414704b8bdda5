/*
 * Code-behind for a report pack screen that shows each report section in its own DataGrid.
 * Double-clicks on the design, template and source lists pass the selected item to the matching
 * add command on the view model. When a section grid loads, its columns are rebuilt from that
 * section's result and styled column by column. Rows are tinted by kind as they load, and wheel
 * scrolling over a section moves the outer scroller instead.
 */
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class ReportPackView : UserControl
{
    public ReportPackView() => InitializeComponent();

    /// <summary>
    /// Null when DataContext is not a ReportPackViewModel, so each double-click handler below then
    /// does nothing.
    /// </summary>
    private ReportPackViewModel? Vm => DataContext as ReportPackViewModel;

    private void DesignList_DoubleClick(object sender, MouseButtonEventArgs e) => Vm?.AddDesignCommand.Execute(DesignList.SelectedItem);
    private void TemplateList_DoubleClick(object sender, MouseButtonEventArgs e) => Vm?.AddTemplateCommand.Execute(TemplateList.SelectedItem);
    private void SourceList_DoubleClick(object sender, MouseButtonEventArgs e) => Vm?.AddSourceCommand.Execute(SourceList.SelectedItem);

    // Same styling rules as the Studio grid: numeric columns right-aligned, totals bold.
    private void SectionGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each section grid takes its own PackSectionRun as DataContext, and a run with no Result
        // returns before Clear, which leaves the grid's columns as they were.
        if (sender is not DataGrid grid || grid.DataContext is not PackSectionRun run || run.Result is not { } r) return;
        grid.Columns.Clear();
        for (var c = 0; c < r.Columns.Count; c++)
        {
            var fixedCol = r.Columns[c];
            var cellStyle = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
            if (RetailPOS.Application.Services.ReportStudioFiles.IsNumeric(fixedCol.Kind))
                cellStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
            // Every binding uses the whole row as its source, and the column index c tells the
            // converter which cell to read, so colour and weight can differ from cell to cell.
            cellStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Data.Binding(".") { Converter = new StudioCellBrushConverter(c) }));
            cellStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontWeightProperty, new System.Windows.Data.Binding(".") { Converter = new StudioCellWeightConverter(c) }));

            // If run.Headers is shorter than the column list, the header falls back to the column
            // key: with two headers and three columns, the third column shows its key.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = c < run.Headers.Count ? run.Headers[c] : fixedCol.Key,
                Binding = new System.Windows.Data.Binding(".") { Converter = new StudioCellTextConverter(c, fixedCol, run.ValueLabel, first: c == 0) },
                ElementStyle = cellStyle,
                Width = DataGridLength.Auto,
                MinWidth = fixedCol.Kind == RetailPOS.Application.DTOs.StudioFieldKind.Dimension ? 110 : 64,
                MaxWidth = 360,
            });
        }
    }

    private void SectionGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // Row kind is checked before the Flag highlight, so a flagged subtotal still gets the
        // subtotal tint. Every other row is set to Transparent explicitly, so a reused row
        // container does not keep an earlier tint.
        e.Row.Background = e.Row.Item is RetailPOS.Application.DTOs.StudioRowOutDto o
            ? o.Kind == RetailPOS.Application.DTOs.StudioRowKind.SubtotalRow
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xEE, 0xF5))
                : o.Kind == RetailPOS.Application.DTOs.StudioRowKind.SubtotalColumn
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3))
                    : o.Kind == RetailPOS.Application.DTOs.StudioRowKind.GrandTotal
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0))
                        : o.Styles?.Any(s => s == RetailPOS.Application.DTOs.StudioHighlightStyle.Flag) == true
                            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF3, 0xCD))
                            : System.Windows.Media.Brushes.Transparent
            : System.Windows.Media.Brushes.Transparent;
    }

    private void SectionGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Sections are bottomless; route wheel to the outer pack scroller.
        e.Handled = true;
        // Delta is positive when the wheel turns away from the user, so subtracting it scrolls
        // toward the top: one notch of 120 lowers the offset by 120.
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - e.Delta);
    }
}
