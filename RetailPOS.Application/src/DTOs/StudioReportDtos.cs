using System.Collections.Generic;
using System.Linq;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// A group of conditions joined by one logic operator. Nested groups allow arbitrary
/// nesting of AND/OR logic in the WHERE clause.
/// </summary>
public class StudioConditionGroup
{
    /// <summary>
    /// Joins both the direct conditions and the sub-groups of this group; each sub-group applies
    /// its own Logic inside.
    /// </summary>
    public StudioLogic Logic { get; set; }
    public List<StudioCondition> Conditions { get; set; } = new();
    /// <summary>
    /// A sub-group counts toward the parent only when it is non-empty, so a tree of empty groups
    /// adds nothing.
    /// </summary>
    public List<StudioConditionGroup> Groups { get; set; } = new();

    /// <summary>True when this group contributes no SQL (no conditions and no non-empty sub-groups).</summary>
    public bool IsEmpty =>
        Conditions.Count == 0 && Groups.All(g => g.IsEmpty);
}

/// <summary>
/// One level of grouping on a design. Levels output outermost-first. Each level may
/// carry its own date bucket (e.g. months of a date column), independent of pivot buckets.
/// </summary>
public class StudioGroupLevel
{
    public string Field { get; set; } = string.Empty;
    /// <summary>
    /// A date bucket here groups rows by period and is separate from any bucket set on the pivot.
    /// </summary>
    public StudioDateBucket Bucket { get; set; }
    public bool Subtotals { get; set; } = true;
    public bool Descending { get; set; }
    /// <summary>An alias-name sortable column to order groups by instead of the value (null or empty = by value).</summary>
    public string OrderByColumn { get; set; }
    /// <summary>
    /// When set, each new group at this level starts on a new printed page.
    /// </summary>
    public bool PageBreak { get; set; }
}

/// <summary>One ordering key. Multiple keys produce "ORDER BY col1 ASC, col2 DESC".</summary>
public class StudioSortKey
{
    public string Field { get; set; } = string.Empty;
    public bool Descending { get; set; }
}

/// <summary>
/// Collapses one field across as many columns as its values produce (one per ISO
/// week, one per Saturday, one per shop...). Bounded by MaxColumns.
/// Example: shops down, weeks across.
/// </summary>
public class StudioPivot
{
    /// <summary>
    /// Pivot values become columns, so one distinct value per ISO week or per shop gives one column
    /// each.
    /// </summary>
    public string Field { get; set; } = string.Empty;
    public StudioDateBucket Bucket { get; set; }
    public bool RowTotal { get; set; } = true;
    /// <summary>Cap on generated columns after the row-grouping columns (keeps A4 legible).</summary>
    public int MaxColumns { get; set; } = 36;
}

public class StudioHighlight
{
    /// <summary>
    /// Must resolve to a known column key or name a numeric column; other values have nothing to
    /// match against.
    /// </summary>
    public string Column { get; set; } = string.Empty;             // column key (must resolve via SafeColumns or be a numeric column name)
    public StudioOperator Operator { get; set; } = StudioOperator.LessThan;
    public string? Value { get; set; }
    /// <summary>
    /// Second operand, for operators that take two values, such as a range; unused by single-value
    /// operators.
    /// </summary>
    public string? Value2 { get; set; }
    public StudioHighlightStyle Style { get; set; }
    public bool WholeRow { get; set; }
}

public class StudioOptions
{
    /// <summary>Hide rows where every numeric column rounds-equal to zero at the column's display decimals.</summary>
    public bool HideZeroRows { get; set; }
    public bool ShowGrandTotal { get; set; } = true;
    public bool ShowRowNumbers { get; set; }
    public bool Distinct { get; set; }
    /// <summary>Omit the per-group header row and print group labels inline at the start of each data row.</summary>
    public bool CompactGroups { get; set; }
}

public class StudioPage
{
    public StudioPaperSize Size { get; set; }
    public StudioOrientation Orientation { get; set; }
    /// <summary>
    /// Applied on all four sides of the printed page.
    /// </summary>
    public double MarginMm { get; set; } = 10;
    public double FontSize { get; set; } = 8.5;
    public string Title { get; set; }
    public string Subtitle { get; set; }
    /// <summary>Extra text printed under the title (e.g. an internal note) when the text is non-empty.</summary>
    public string HeaderText { get; set; }
    /// <summary>Text printed at the very bottom of every page when the text is non-empty.</summary>
    public string FooterText { get; set; }
    public bool ShowShopName { get; set; } = true;
    public bool ShowFilters { get; set; } = true;
    public bool ShowPrintedAt { get; set; } = true;
    public bool ShowPageNumbers { get; set; } = true;
    public bool Gridlines { get; set; } = true;
    public bool Zebra { get; set; } = true;
    /// <summary>
    /// Hex RGB colour in "#RRGGBB" form.
    /// </summary>
    public string AccentColor { get; set; } = "#1F4E79";
}

/// <summary>One projected column identity, readable from outside the builder.</summary>
public record StudioColumnOutDto(
    string Key,
    string CaptionKey,
    string CaptionText,
    string Prefix,
    StudioFieldKind Kind,
    int Decimals,
    double Width,
    bool Total,
    StudioShowAs ShowAs = StudioShowAs.Value,
    StudioDateBucket Bucket = StudioDateBucket.None);

/// <summary>One prepared row ready for both the on-screen table and the PDF renderer.</summary>
public record StudioRowOutDto(
    StudioRowKind Kind,
    int Level,
    object?[] Cells,
    StudioHighlightStyle?[] Styles,
    string Label,
    bool PageBreakBefore = false);
