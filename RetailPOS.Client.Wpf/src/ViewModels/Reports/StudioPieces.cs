/*
 * Defines the editable rows behind the report studio dialog, plus two immutable wrappers for the
 * sources and templates the server offers. Column and condition rows hold their settings as codes
 * and text that bind easily to the UI. Each row converts both ways: From builds a row from a
 * studio model, and ToModel parses it back, turning blank text into null and bounding numbers.
 * Condition rows also work out, from the chosen operator, which value inputs apply and whether
 * they are filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>A data source offered by the server (view or saved query).</summary>
public record StudioSourceItem(StudioSourceDto Dto, string Name, string Description, string Group, bool IsLibrary);

/// <summary>A ready template the server ships with.</summary>
public record StudioTemplateItem(StudioTemplateDto Dto, string Name, string Description, string Group);

/// <summary>One column row being edited in the dialog. A class (not a record) so the
/// field pickers can bind to it and notify on edits.</summary>
public partial class StudioColumnItem : ObservableObject
{
    [ObservableProperty] private string field = string.Empty;
    [ObservableProperty] private string fieldLabel = string.Empty;
    [ObservableProperty] private string? caption;
    /// <summary>
    /// A code below zero means no aggregate; any other code is cast straight to StudioAggregate, so
    /// codes must match that enum's values.
    /// </summary>
    [ObservableProperty] private int aggregateCode = -1; // -1 = none
    [ObservableProperty] private int showAsCode;
    [ObservableProperty] private string decimalsText = string.Empty; // "" = type default
    [ObservableProperty] private string widthText = string.Empty; // "" = auto
    [ObservableProperty] private bool hidden;
    [ObservableProperty] private bool total = true;

    /// <summary>
    /// Decimals are parsed with the current culture and clamped to 0–6, so "9" gives 6 and "abc"
    /// gives null. Width is parsed with the invariant culture, must be above zero and is capped at
    /// 10, so "12.5" gives 10 and "0" gives null.
    /// </summary>
    public StudioColumn ToModel() => new()
    {
        Field = Field,
        Caption = string.IsNullOrWhiteSpace(Caption) ? null : Caption.Trim(),
        Aggregate = AggregateCode < 0 ? null : (StudioAggregate)AggregateCode,
        ShowAs = (StudioShowAs)ShowAsCode,
        Decimals = int.TryParse(DecimalsText, out var d) ? Math.Clamp(d, 0, 6) : null,
        Width = double.TryParse(WidthText, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var w) && w > 0
            ? Math.Min(w, 10) : null,
        Hidden = Hidden,
        Total = Total,
    };

    /// <summary>
    /// Width is written with the invariant culture so that ToModel's invariant parse reads the same
    /// number back.
    /// </summary>
    public static StudioColumnItem From(StudioColumn c, string label) => new()
    {
        Field = c.Field,
        FieldLabel = label,
        Caption = c.Caption,
        AggregateCode = c.Aggregate is {} a ? (int)a : -1,
        ShowAsCode = (int)c.ShowAs,
        DecimalsText = c.Decimals?.ToString() ?? string.Empty,
        WidthText = c.Width?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        Hidden = c.Hidden,
        Total = c.Total,
    };
}

/// <summary>One filter condition row in the dialog.</summary>
public partial class StudioConditionItem : ObservableObject
{
    [ObservableProperty] private string field = string.Empty;
    /// <summary>
    /// Changing the operator also raises change notifications for the three Needs flags, so bound
    /// value inputs show or hide at once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsValue), nameof(NeedsValue2), nameof(NeedsList))]
    private int operatorCode;
    [ObservableProperty] private string? value;
    [ObservableProperty] private string? value2;
    [ObservableProperty] private string valuesText = string.Empty; // "a; b; c"

    public bool NeedsValue => ((StudioOperator)OperatorCode) is not (StudioOperator.InList or StudioOperator.NotInList
        or StudioOperator.IsEmpty or StudioOperator.IsNotNull or StudioOperator.IsEmpty or StudioOperator.IsNotEmpty);
    /// <summary>
    /// Only the range operators need the second value.
    /// </summary>
    public bool NeedsValue2 => ((StudioOperator)OperatorCode) is StudioOperator.Between or StudioOperator.NotBetween;
    public bool NeedsList => ((StudioOperator)OperatorCode) is StudioOperator.InList or StudioOperator.NotInList;

    // True when every value the chosen operator needs has been filled in.
    public bool IsComplete =>
        (!NeedsValue || !string.IsNullOrWhiteSpace(Value))
        && (!NeedsValue2 || !string.IsNullOrWhiteSpace(Value2))
        && (!NeedsList || !string.IsNullOrWhiteSpace(ValuesText));

    /// <summary>
    /// ValuesText is split on ';', '|' or newline, with entries trimmed and empties dropped, so "a;
    /// b|| c" becomes a, b, c.
    /// </summary>
    public StudioCondition ToModel() => new()
    {
        Field = Field,
        Operator = (StudioOperator)OperatorCode,
        Value = Value,
        Value2 = Value2,
        Values = ValuesText.Split([';', '|', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
    };

    /// <summary>
    /// List values are joined with "; ", a separator that ToModel splits on again.
    /// </summary>
    public static StudioConditionItem From(StudioCondition c) => new()
    {
        Field = c.Field,
        OperatorCode = (int)c.Operator,
        Value = c.Value,
        Value2 = c.Value2,
        ValuesText = string.Join("; ", c.Values),
    };
}
