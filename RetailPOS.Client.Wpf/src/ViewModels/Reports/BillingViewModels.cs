using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>One load/report column in the report designer's columns grid — definition plus editable
/// caption, width and its on-selected-paper-size "fits" dot.</summary>
public partial class BillColumnItem(BillColumnDefDto def, string label, string category) : ObservableObject
{
    public BillColumnDefDto Def { get; } = def;
    public string Key => Def.Key;
    public string Label { get; } = label;
    /// <summary>Which optional add-on the column belongs to.</summary>
    public string Category { get; } = category;

    [ObservableProperty] private string caption;
    [ObservableProperty] private string captionAr;
    /// <summary>
    /// Width starts at 1 and the column is treated as fitting until it is re-evaluated.
    /// </summary>
    [ObservableProperty] private double width = 1d;
    [ObservableProperty] private bool fits = true;

    /// <summary>
    /// Blank or whitespace-only captions become null and others are trimmed, so "  Qty " is saved
    /// as "Qty". Width is passed through unchanged.
    /// </summary>
    public BillColumn ToColumn() => new()
    {
        Key = Key,
        Caption = string.IsNullOrWhiteSpace(Caption) ? null : Caption.Trim(),
        CaptionAr = string.IsNullOrWhiteSpace(CaptionAr) ? null : CaptionAr.Trim(),
        Width = Width
    };
}

/// <summary>One boolean header field card — label plus its on/off state.</summary>
public partial class BillFieldItem(string key, string label, bool on) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    [ObservableProperty] private bool isOn = on;
}

/// <summary>One pickable item in a picker dialog.</summary>
public partial class BillPickItem : ObservableObject
{
    public BillPickItem(int id, string name, string key = null, bool picked = false)
    {
        Id = id;
        Name = name;
        // Without an explicit key, the id text is formatted with the invariant culture so the key
        // never varies with the UI culture; id 42 always gives "42".
        Key = key ?? id.ToString(CultureInfo.InvariantCulture);
        Picked = picked;
    }

    public int Id { get; }
    public string Key { get; }
    public string Name { get; }
    [ObservableProperty] private bool picked;
}

/// <summary>One template row for the Billing page's left list — display name and description.</summary>
public sealed record BillTemplateItem(BillingTemplateDto Dto, string Name, string Description);

/// <summary>One row of the Run Bills eligibility grid: include-checkbox + result text.</summary>
public partial class BillRunItem(BillRunCandidateDto dto) : ObservableObject
{
    public BillRunCandidateDto Dto { get; } = dto;
    /// <summary>
    /// Every candidate starts included, so the user unticks the ones to skip.
    /// </summary>
    [ObservableProperty] private bool include = true;
    [ObservableProperty] private string result;
}

/// <summary>One saved-bill row for the Saved Bills tab — plus its state and scope labels.</summary>
public sealed record BillListItem(CustomerBillSummaryDto Dto, string StateLabel, string ScopeLabel);
