using System.Collections.Generic;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>One column a report shows.</summary>
public class StudioColumn
{
    /// <summary>A source field key, or a calculation key.</summary>
    public string Field { get; set; } = string.Empty;

    /// <summary>
    /// Null leaves the column's heading to come from the field or calculation it shows.
    /// </summary>
    public string? Caption { get; set; }

    /// <summary>How the column is summarised when the report groups.</summary>
    public StudioAggregate? Aggregate { get; set; }

    /// <summary>
    /// Value by default, leaving the display format to the field's kind.
    /// </summary>
    public StudioShowAs ShowAs { get; set; } = StudioShowAs.Value;

    /// <summary>
    /// Null leaves the decimal places unset for this column.
    /// </summary>
    public int? Decimals { get; set; }

    public double? Width { get; set; }

    /// <summary>
    /// A hidden column is kept in the definition but not shown.
    /// </summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// Whether the column gets a total.
    /// </summary>
    public bool Total { get; set; } = true;
}

/// <summary>
/// Row-level arithmetic — margin, stock value, days of cover — written as an
/// expression over the source's fields.
/// </summary>
public class StudioCalculation
{
    /// <summary>Referenced by column fields and later calculations.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// The heading text a column shows when it picks this calculation.
    /// </summary>
    public string Caption { get; set; } = string.Empty;

    /// <summary>
    /// May refer to source fields and to earlier calculations by key, so list order matters.
    /// </summary>
    public string Expression { get; set; } = string.Empty;

    /// <summary>
    /// Money by default; set this when the result is a count, a date or another kind.
    /// </summary>
    public StudioFieldKind Kind { get; set; } = StudioFieldKind.Money;

    /// <summary>
    /// When the calculation is evaluated.
    /// </summary>
    public StudioCalcStage Stage { get; set; }
}

/// <summary>One condition tested against the figures the report has computed.</summary>
public class StudioCondition
{
    /// <summary>A column field or a calculation key.</summary>
    public string Field { get; set; } = string.Empty;

    /// <summary>
    /// Chooses which of Value, Value2 and Values is read.
    /// </summary>
    public StudioOperator Operator { get; set; }

    public string? Value { get; set; }

    /// <summary>The Between operator's high end.</summary>
    public string? Value2 { get; set; }

    /// <summary>
    /// Holds the choices for list operators; empty for single-value operators.
    /// </summary>
    public List<string> Values { get; set; } = [];
}
