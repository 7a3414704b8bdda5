namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// One statement section per grid; Title and Result must be set at construction, while rows default
/// to an empty array so a section with no data still binds.
/// </summary>
public sealed class FuelStatementSection
{
    public required string Title { get; init; }
    /// <summary>
    /// HasTotals reads Result.Totals, so Totals must be non-null; a list holding only null entries
    /// counts as no totals.
    /// </summary>
    public required RetailPOS.Application.DTOs.ReportResultDto Result { get; init; }

    /// <summary>
    /// Column headers for this section's grid (see <see cref="GridRows"/>).
    /// </summary>
    public required IReadOnlyList<string> Headers { get; init; }

    /// <summary>Data rows for this section, in the same shape as <see cref="Headers"/>.</summary>
    public IReadOnlyList<object?[]> GridRows { get; init; } = Array.Empty<object?[]>();

    /// <summary>Whether this section's report result carries any totals.</summary>
    public bool HasTotals => Result.Totals.Any(t => t != null);

    /// <summary>
    /// If non-null, the id of the template matching this section's report.
    /// </summary>
    public string? StudioTemplateId { get; init; }

    /// <summary>Whether this section can be customised.</summary>
    public bool CanCustomise { get; init; }
}
