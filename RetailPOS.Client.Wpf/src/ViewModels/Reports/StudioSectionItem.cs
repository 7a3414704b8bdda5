/*
 * Holds the editable rows of a report-studio panel (group levels, sort levels, calculated fields
 * and highlight rules) as observable objects that the UI binds to. Where shown, each row converts
 * to its application DTO with ToModel and is rebuilt from one with the static From. Enum-typed DTO
 * fields are held here as int codes and cast in both directions, so the bindings work with plain
 * integers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>One group level in the panel - a field plus its subtotal flag.</summary>
public partial class StudioGroupItem : ObservableObject
{
    [ObservableProperty] private string field = string.Empty;
    [ObservableProperty] private int bucketCode;
    /// <summary>
    /// New group levels start with subtotals switched on.
    /// </summary>
    [ObservableProperty] private bool subtotals = true;
    [ObservableProperty] private bool descending;
    [ObservableProperty] private string orderByColumn = string.Empty;
    [ObservableProperty] private bool pageBreak;

    /// <summary>
    /// OrderByColumn becomes null when it is blank or whitespace, and From turns null back into an
    /// empty string. A "  " value is therefore saved as null and reloads as "".
    /// </summary>
    public StudioGroupLevel ToModel() => new()
    {
        Field = Field,
        Bucket = (StudioDateBucket)BucketCode,
        Subtotals = Subtotals,
        Descending = Descending,
        OrderByColumn = string.IsNullOrWhiteSpace(OrderByColumn) ? null : OrderByColumn,
        PageBreak = PageBreak,
    };

    public static StudioGroupItem From(StudioGroupLevel g) => new()
    {
        Field = g.Field,
        BucketCode = (int)g.Bucket,
        Subtotals = g.Subtotals,
        Descending = g.Descending,
        OrderByColumn = g.OrderByColumn ?? string.Empty,
        PageBreak = g.PageBreak,
    };
}

/// <summary>One sort level in the panel - a field plus its direction.</summary>
public partial class StudioSortItem : ObservableObject
{
    [ObservableProperty] private string field = string.Empty;
    [ObservableProperty] private bool descending;
}

/// <summary>One calculated field in the panel, with a live semantic check message.</summary>
public partial class StudioCalcItem : ObservableObject
{
    [ObservableProperty] private string key = string.Empty;
    [ObservableProperty] private string caption = string.Empty;
    [ObservableProperty] private string expression = string.Empty;
    [ObservableProperty] private int kindCode = 4;
    [ObservableProperty] private int stageCode;
    /// <summary>
    /// Not part of the model: neither ToModel nor From reads or sets it, so it starts out null
    /// after a load.
    /// </summary>
    [ObservableProperty] private string? checkMessage;

    /// <summary>
    /// Only Key is trimmed, so " total " is saved as "total", while Caption and Expression are
    /// saved exactly as typed.
    /// </summary>
    public StudioCalculation ToModel() => new()
    {
        Key = Key.Trim(),
        Caption = Caption,
        Expression = Expression,
        Kind = (StudioFieldKind)KindCode,
        Stage = (StudioCalcStage)StageCode,
    };

    public static StudioCalcItem From(StudioCalculation c) => new()
    {
        Key = c.Key,
        Caption = c.Caption,
        Expression = c.Expression,
        KindCode = (int)c.Kind,
        StageCode = (int)c.Stage,
    };
}

/// <summary>One conditional highlight rule.</summary>
public partial class StudioHighlightItem : ObservableObject
{
    [ObservableProperty] private string column = string.Empty;
    [ObservableProperty] private int operatorCode = 8;
    [ObservableProperty] private string? value;
    [ObservableProperty] private string? value2;
    [ObservableProperty] private int styleCode;
    [ObservableProperty] private bool wholeRow;

    /// <summary>
    /// The int-to-enum casts are unchecked, so a code with no matching enum member passes through
    /// without error.
    /// </summary>
    public StudioHighlight ToModel() => new()
    {
        Column = Column,
        Operator = (StudioOperator)OperatorCode,
        Value = Value,
        Value2 = Value2,
        Style = (StudioHighlightStyle)StyleCode,
        WholeRow = WholeRow,
    };

    public static StudioHighlightItem From(StudioHighlight h) => new()
    {
        Column = h.Column,
        OperatorCode = (int)h.Operator,
        Value = h.Value,
        Value2 = h.Value2,
        StyleCode = (int)h.Style,
        WholeRow = h.WholeRow,
    };
}
