/*
 * Code-behind for the report studio. Double-clicks on the lists and the value picker pass their
 * selections to ReportStudioViewModel, and the result grid is rebuilt whenever the view model's
 * result changes. The ResultChanged subscription follows DataContext and is dropped on unload.
 * Each column binds to the whole row and passes its index to the studio cell converters, and
 * LoadingRow tints rows by kind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class ReportStudioView : UserControl
{
    private ReportStudioViewModel? _vm;

    public ReportStudioView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhooking the old view model before hooking the new one means only the current
            // DataContext can rebuild the grid, and the immediate BuildColumns shows any result
            // that already exists.
            if (_vm is not null) _vm.ResultChanged -= OnResultChanged;
            _vm = DataContext as ReportStudioViewModel;
            if (_vm is not null)
            {
                _vm.ResultChanged += OnResultChanged;
                BuildColumns();
            }
        };
        Unloaded += (_, _) => { if (_vm is not null) _vm.ResultChanged -= OnResultChanged; };
        // Hooked once here, so every row the grid creates or reuses passes through StyleRow.
        ResultGrid.LoadingRow += (_, e) => StyleRow(e.Row);
    }

    private void DesignList_DoubleClick(object sender, MouseButtonEventArgs e) => _vm?.OpenDesignCommand.Execute(DesignList.SelectedItem);
    private void TemplateList_DoubleClick(object sender, MouseButtonEventArgs e) => _vm?.OpenTemplateCommand.Execute(TemplateList.SelectedItem);
    private void SourceList_DoubleClick(object sender, MouseButtonEventArgs e) => _vm?.NewFromSourceCommand.Execute(SourceList.SelectedItem);
    private void FieldList_DoubleClick(object sender, MouseButtonEventArgs e) => _vm?.AddColumnCommand.Execute(FieldList.SelectedItem);
    /// <summary>
    /// Both the Apply button and a double-click send all selected values as a new list, so several
    /// picks are applied in one call.
    /// </summary>
    private void ApplyValues_Click(object sender, RoutedEventArgs e)
        => _vm?.ApplyPickedValues(ValueList.SelectedItems.Cast<string>().ToList());
    private void ValueList_DoubleClick(object sender, MouseButtonEventArgs e)
        => _vm?.ApplyPickedValues(ValueList.SelectedItems.Cast<string>().ToList());

    /// <summary>
    /// Invoke moves the rebuild onto the UI thread and blocks the raising thread until it finishes.
    /// </summary>
    private void OnResultChanged(object? sender, EventArgs e) => Dispatcher.Invoke(BuildColumns);

    /// <summary>Clear+rebuild per result; since one design renders through
    /// multiple sources, cross-source runs just re-shape the columns the same way.</summary>
    private void BuildColumns()
    {
        ResultGrid.Columns.Clear();
        var report = _vm?.Result;
        if (report is null) return;

        for (var i = 0; i < report.Columns.Count; i++)
        {
            var col = report.Columns[i];
            var cellStyle = new Style(typeof(TextBlock));
            if (ReportStudioFiles.IsNumeric(col.Kind))
                cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            cellStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(".") { Converter = new StudioCellBrushConverter(i) }));
            cellStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, new Binding(".") { Converter = new StudioCellWeightConverter(i) }));

            ResultGrid.Columns.Add(new DataGridTextColumn
            {
                Header = _vm!.Header(col),
                Binding = new Binding(".") { Converter = new StudioCellTextConverter(i, col, _vm.ValueLabel, first: i == 0) },
                ElementStyle = cellStyle,
                Width = DataGridLength.Auto,
                MinWidth = col.Kind == StudioFieldKind.Dimension ? 110 : 64,
                MaxWidth = 360,
            });
        }
    }

    private static void StyleRow(DataGridRow row)
    {
        // Kind checks come before the Flag highlight, so a flagged total keeps its total tint.
        // Plain rows are reset to Transparent so that a recycled row drops an old tint.
        row.Background = row.Item is StudioRowOutDto o
            ? o.Kind == StudioRowKind.SubtotalRow ? new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xF5))
            : o.Kind == StudioRowKind.SubtotalColumn ? new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3))
            : o.Kind == StudioRowKind.GrandTotal ? new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0))
            : o.Styles?.Any(s => s == StudioHighlightStyle.Flag) == true ? new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xCD))
            : Brushes.Transparent
            : Brushes.Transparent;
    }
}
