using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Reporting.Designs;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>One designable document type: its DocumentTemplates key plus the LocalizationResources key of its label.</summary>
public sealed record StudioDocumentType(string Key, string LocKey);

/// <summary>
/// One local record the studio's Print Preview binds to for a concrete
/// document key, with its human label key.
/// </summary>
public sealed record StudioPreviewSource(string Key, string LocKey);

/// <summary>
/// One starter layout: a display Name, a short Description of what it seeds,
/// and the builder that produces a fresh, own copy of its design.
/// </summary>
public sealed record ThermalSampleItem(string Name, string Description, Func<ThermalDesign> Create);

/// <summary>
/// Design-only state for one item-table column in the picker: the column,
/// its label, and whether it is currently included.
/// </summary>
public partial class StudioColumnRow(ItemColumn column, string label, bool included) : ObservableObject
{
    /// <summary>
    /// Fixed when the row is built; only Included changes afterwards, so the picker can reorder or
    /// filter rows without the column they stand for ever shifting.
    /// </summary>
    public ItemColumn Column { get; } = column;
    /// <summary>
    /// Stored as given and never looked up again, so a label change needs the row to be rebuilt.
    /// </summary>
    public string Label { get; } = label;
    /// <summary>Observable — the two-way bind from the design-only include checkbox.</summary>
    [ObservableProperty]
    private bool included = included;
}

/// <summary>Design-only state for one info field picker row.</summary>
public partial class StudioFieldRow(InfoField field, string label, bool included) : ObservableObject
{
    /// <summary>
    /// Fixed when the row is built; only Included is observable, so a checkbox toggle raises change
    /// notification for the include flag alone.
    /// </summary>
    public InfoField Field { get; } = field;
    /// <summary>
    /// Stored as given and never refreshed, so a new label needs a new row.
    /// </summary>
    public string Label { get; } = label;
    /// <summary>Observable — the two-way bind from the design-only include checkbox.</summary>
    [ObservableProperty]
    private bool included = included;
}
