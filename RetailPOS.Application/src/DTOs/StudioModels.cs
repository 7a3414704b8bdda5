using System.Collections.Generic;
using System.Linq;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// One dataset the builder can read: its fields, its default columns, and the
/// business types and country it applies to.
/// </summary>
public record StudioSourceDto(
    string Id,
    string Group,
    PermissionModule Permission,
    IReadOnlyList<string> BusinessTypes,
    string? Country,
    bool UsesPeriod,
    IReadOnlyList<StudioFieldDto> Fields,
    IReadOnlyList<string> DefaultColumns,
    string? LibraryReportId = null)
{
    /// <summary>Resource key of the source's friendly title — a library entry reuses its report name.</summary>
    public string NameKey => LibraryReportId is not null ? "Rpt." + LibraryReportId : "RsSrc." + Id;

    /// <summary>Resource key of the source's one-line description — a library entry reuses its report description.</summary>
    public string DescriptionKey => LibraryReportId is not null ? "Rpt." + LibraryReportId + ".Q" : "RsSrc." + Id + ".Q";

    /// <summary>
    /// An empty BusinessTypes list matches every business type, and a null Country matches every
    /// country. A set Country must equal the given one exactly, so a null country argument never
    /// matches a source that names one.
    /// </summary>
    public bool AppliesTo(string businessType, string? country)
        => (BusinessTypes.Count == 0 || BusinessTypes.Contains(businessType))
        && (Country is null || Country == country);
}

/// <summary>
/// A Report Studio definition — the shape the designer produces for a report.
/// </summary>
public class StudioReportDefinition
{
    /// <summary>
    /// Starts at 1 for every new definition.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Empty by default; no name is required for a definition to exist.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Names a StudioSourceDto by its Id, or holds StudioPack.SourceId when the definition is a
    /// pack.
    /// </summary>
    public string SourceId { get; set; } = string.Empty;

    public StudioPeriod Period { get; set; } = new();

    /// <summary>
    /// Order of this list is the order columns are declared; an empty list is allowed.
    /// </summary>
    public List<StudioColumn> Columns { get; set; } = [];

    public List<StudioCalculation> Calculations { get; set; } = [];

    /// <summary>
    /// Tested on rows before grouping, unlike Having, which is tested on the grouped totals.
    /// </summary>
    public StudioConditionGroup Filter { get; set; } = new();

    /// <summary>
    /// Conditions tested against the grouped totals — a HAVING. Kept apart from
    /// <see cref="Filter"/>.
    /// </summary>
    public StudioConditionGroup Having { get; set; } = new();

    /// <summary>
    /// The report's row grouping, one entry per level.
    /// </summary>
    public List<StudioGroupLevel> Groups { get; set; } = [];

    /// <summary>
    /// True when <see cref="Groups"/> drops the detail rows, leaving the bands and
    /// their subtotals as the whole report. Defaults to true.
    /// </summary>
    public bool SummaryOnly { get; set; } = true;

    /// <summary>
    /// One entry per sort level, applied in list order.
    /// </summary>
    public List<StudioSortKey> Sort { get; set; } = [];

    /// <summary>
    /// Null means no cap on the rows shown.
    /// </summary>
    public int? TopN { get; set; }

    /// <summary>
    /// Applies <see cref="TopN"/> to each group band rather than once across them all.
    /// </summary>
    public bool TopNPerGroup { get; set; }

    /// <summary>
    /// Null means the report is not pivoted.
    /// </summary>
    public StudioPivot? Pivot { get; set; }

    public List<StudioHighlight> Highlights { get; set; } = [];

    /// <summary>
    /// Always initialised, so callers can read Options and Page without a null check.
    /// </summary>
    public StudioOptions Options { get; set; } = new();

    public StudioPage Page { get; set; } = new();

    /// <summary>
    /// The period length stored with a library design, or <c>null</c> when none was set.
    /// </summary>
    public int? LibraryDays { get; set; }

    /// <summary>
    /// The "Show only the top" cap stored with a library design, or <c>null</c> when none was set.
    /// </summary>
    public int? LibraryTopN { get; set; }

    /// <summary>
    /// Bundles reports into one print job — the section list and the shared
    /// page switch. Used when <see cref="SourceId"/> is <see cref="StudioPack.SourceId"/>.
    /// </summary>
    public StudioPack? Pack { get; set; }
}

/// <summary>
/// Bundles existing reports into one job.
/// </summary>
public class StudioPack
{
    /// <summary>
    /// The reserved source id of a pack.
    /// </summary>
    public const string SourceId = "pack";

    /// <summary>
    /// Sections run in list order; a section with Include set to false stays in the list but is
    /// skipped.
    /// </summary>
    public List<StudioPackSection> Sections { get; set; } = [];

    /// <summary>
    /// Start each section on a fresh page. False lets small reports share a page.
    /// </summary>
    public bool NewPagePerSection { get; set; }
}

/// <summary>
/// One report inside a pack, taken from a saved design (<see cref="DesignId"/>)
/// or an inline <see cref="Definition"/>. <see cref="Title"/> overrides the source's own title.
/// </summary>
public class StudioPackSection
{
    /// <summary>
    /// Overrides the source report's own title on this section's heading. Empty
    /// means "use the source's".
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Lets a section be kept in the bundle but skipped when it runs, without
    /// removing it — same idea as <see cref="StudioColumn.Hidden"/>.
    /// </summary>
    public bool Include { get; set; } = true;

    /// <summary>
    /// The id of a saved design this section runs.
    /// </summary>
    public int? DesignId { get; set; }

    /// <summary>
    /// An inline definition for this section; a fresh, empty definition by default.
    /// </summary>
    public StudioReportDefinition? Definition { get; set; } = new();
}

/// <summary>
/// One section's run — its title, the result, and that result's headers.
/// </summary>
public record StudioPackSectionResultDto(
    string Title,
    StudioResultDto Result,
    IReadOnlyList<string> Headers);
