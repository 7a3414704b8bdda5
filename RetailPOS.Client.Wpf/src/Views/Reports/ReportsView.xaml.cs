using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Converts a Studio-report row into the text of one of its cells. The first column carries the band, subtotal and
/// grand-total captions; a catalogue value goes through the label lookup, and every other value through
/// <see cref="ReportStudioFiles.Display"/>.
/// </summary>
public sealed class StudioCellTextConverter : IValueConverter
{
    /// <summary>
    /// Index of this cell in the row's Cells and of its column; a row with fewer cells reads as an
    /// empty cell rather than throwing.
    /// </summary>
    private readonly int _index;
    private readonly StudioColumnOutDto _column;
    private readonly Func<string, string> _valueLabel;
    /// <summary>
    /// True only for the converter of the first column, which alone renders band and total
    /// captions.
    /// </summary>
    private readonly bool _first;

    public StudioCellTextConverter(int index, StudioColumnOutDto column, Func<string, string> valueLabel, bool first)
    {
        _index = index;
        _column = column;
        _valueLabel = valueLabel;
        _first = first;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not StudioRowOutDto row)
            return string.Empty;

        // Rows may be shorter than the column list, so an out-of-range index yields null instead
        // of an exception.
        var cell = _index < row.Cells.Length ? row.Cells[_index] : null;

        // A band/subtotal/grand-total row carries its caption in the first cell; everything else in a band is blank.
        if (_first && cell is null)
        {
            // Falls back to "Total" when no localization service is current or the key is missing.
            var total = LocalizationLabel("UI.ReportTotal");
            // Indent is four spaces per nesting level, so a level-2 band starts with 8 spaces; a
            // grand total is never indented.
            return row.Kind switch
            {
                StudioRowKind.Band => new string(' ', row.Level * 4) + _valueLabel(row.Label ?? string.Empty),
                StudioRowKind.Subtotal => new string(' ', row.Level * 4) + total + ": " + _valueLabel(row.Label ?? string.Empty),
                StudioRowKind.GrandTotal => total,
                _ => string.Empty
            };
        }

        // Band rows show nothing outside their caption, even where a cell holds a value.
        if (row.Kind == StudioRowKind.Band)
            return string.Empty;

        // A catalogue cell holds a reference string that is shown through the label lookup; a
        // non-string value falls through to the general display.
        if (_column.Kind == StudioFieldKind.Category && cell is string reference)
            return _valueLabel(reference);

        return ReportStudioFiles.Display(cell, _column);
    }

    private static string LocalizationLabel(string key)
    {
        var langValue = Services.LocalizationService.Current;
        return langValue?[key] ?? "Total";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// The colour of one Studio cell — the highlight formatting rules paint a value red/green/blue or grey.
/// A cell with no colour keeps the theme's own brush. Values are the fixed palette a designer
/// writes on a rule, not semantic UI colours, so they stay literal.
/// </summary>
public sealed class StudioCellBrushConverter : IValueConverter
{
    private readonly int _index;

    public StudioCellBrushConverter(int index) => _index = index;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A row without styles, or with fewer styles than columns, gets no colour.
        var style = value is StudioRowOutDto row && row.Styles is not null && _index < row.Styles.Length
            ? row.Styles[_index]
            : null;

        return style switch
        {
            StudioHighlightStyle.Red => new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
            StudioHighlightStyle.Green => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
            StudioHighlightStyle.Blue => new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0)),
            StudioHighlightStyle.BandGray => Brushes.Gray,
            _ => DependencyProperty.UnsetValue
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Every cell of a band/total row is bold; on a detail row a cell is semi-bold only where a highlight rule says so.
/// </summary>
public sealed class StudioCellWeightConverter : IValueConverter
{
    private readonly int _index;

    public StudioCellWeightConverter(int index) => _index = index;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not StudioRowOutDto row)
            return FontWeights.Normal;

        // Band, subtotal and grand-total rows are bold whatever their styles say.
        if (row.Kind != StudioRowKind.Detail)
            return FontWeights.Bold;

        var style = row.Styles is not null && _index < row.Styles.Length ? row.Styles[_index] : null;

        // BandGray alone does not make a detail cell heavier; any coloured style or Bold gives
        // semi-bold.
        return style is StudioHighlightStyle.Red or StudioHighlightStyle.Green or StudioHighlightStyle.Blue
            or StudioHighlightStyle.Bold
            ? FontWeights.SemiBold
            : FontWeights.Normal;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
