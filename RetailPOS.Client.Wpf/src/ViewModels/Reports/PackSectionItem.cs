using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// One section row in the custom report pack picker. The display name lives
/// in its own editable <see cref="Title"/> property, separate from the
/// <see cref="StudioReportDefinition"/> it is based on.
/// </summary>
public sealed partial class PackSectionItem : ObservableObject
{
    /// <summary>Display name; editable.</summary>
    [ObservableProperty] private string title = string.Empty;

    /// <summary>Whether this section is included in the run (default true).</summary>
    [ObservableProperty] private bool include = true;

    /// <summary>
    /// The persisted report design id when the section came from a saved
    /// design, or null otherwise.
    /// </summary>
    public int? DesignId { get; init; }

    /// <summary>
    /// The section's own Title is kept separately, so renaming the row does not alter this
    /// definition.
    /// </summary>
    public required StudioReportDefinition Definition { get; init; }

    /// <summary>Origin label shown in the picker.</summary>
    public string Origin { get; init; } = string.Empty;
}
