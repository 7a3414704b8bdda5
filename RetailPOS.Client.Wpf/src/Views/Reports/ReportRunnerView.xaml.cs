/*
 * Keeps the report runner grid's columns in step with the current result of the
 * ReportRunnerViewModel in DataContext. Columns are rebuilt when that view model is set and
 * whenever it raises ResultChanged, and each cell is formatted through ReportCellConverter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class ReportRunnerView : UserControl
{
    private ReportRunnerViewModel? _vm;

    public ReportRunnerView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous view model first means a replaced view model can no
            // longer trigger rebuilds here, and it avoids subscribing twice.
            if (_vm is not null) _vm.ResultChanged -= OnResultChanged;
            _vm = DataContext as ReportRunnerViewModel;
            if (_vm is not null)
            {
                _vm.ResultChanged += OnResultChanged;
                BuildColumns();
            }
        };
        Unloaded += (_, _) => { if (_vm is not null) _vm.ResultChanged -= OnResultChanged; };
    }

    /// <summary>
    /// Dispatcher.Invoke runs the rebuild on the UI thread and waits for it to finish, whatever
    /// thread raised the event.
    /// </summary>
    private void OnResultChanged(object? sender, EventArgs e) => Dispatcher.Invoke(BuildColumns);

    private void BuildColumns()
    {
        ResultGrid.Columns.Clear();
        var report = _vm?.Result;
        if (report is null) return;

        for (var i = 0; i < report.Columns.Count; i++)
        {
            var col = report.Columns[i];
            var cellStyle = new Style(typeof(TextBlock));
            if (ReportFormat.IsNumeric(col.Kind))
                cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

            // Each column binds by indexer, so column i reads element i of the row. Sorting uses
            // the same path, so it orders on the raw value rather than the formatted text.
            var bindingPath = $"[{i}]";
            ResultGrid.Columns.Add(new DataGridTextColumn
            {
                Header = _vm!.Header(col),
                Binding = new Binding(bindingPath)
                {
                    Converter = new ReportCellConverter(col.Kind, _vm.ValueLabel),
                },
                SortMemberPath = bindingPath,
                ElementStyle = cellStyle,
                Width = col.Kind == ReportColumnKind.Text ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
                MinWidth = 70,
            });
        }
    }
}

/// <summary>Grid cell formatter: keeps Count/Index as plain numbers (not money) and localizes the
/// totals row label without disturbing numeric sorting; translates seeded option labels.</summary>
public sealed class ReportCellConverter(ReportColumnKind kind, Func<string, string> valueLabel) : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Only string values in Label columns go through valueLabel. Everything else, including
    /// non-string labels, is formatted by ReportFormat.Display for the column kind.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        kind == ReportColumnKind.Label && value is string s ? valueLabel(s) : ReportFormat.Display(value, kind);
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}
