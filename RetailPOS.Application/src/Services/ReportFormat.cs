using System.Globalization;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// How a report cell is <i>shown</i> on screen. Lives in Application so the display rules are
/// unit-testable without a database — OLD's footer showed raw <c>ToString()</c> (a grand total
/// rendered as <c>165000.0300</c>); this is what the rebuild shows instead.
/// </summary>
public static class ReportFormat
{
    /// <summary>
    /// Displayed text for one cell. <paramref name="kind"/> comes from the result's
    /// <see cref="ReportResultDto.Columns"/>, never from the runtime type of the value.
    /// Neutral culture (invariant) — reports are compared across terminals, not localised.
    /// </summary>
    public static string Display(object? value, ReportColumnKind kind) => value switch
    {
        null => string.Empty,
        DateTime d => kind == ReportColumnKind.Date
            ? d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
            : d.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture),
        decimal m => kind switch
        {
            ReportColumnKind.Money => m.ToString("N2", CultureInfo.InvariantCulture),
            ReportColumnKind.Percent => m.ToString("0.00", CultureInfo.InvariantCulture) + "%",
            ReportColumnKind.Integer => m.ToString("N0", CultureInfo.InvariantCulture),
            _ => m.ToString("#,##0.###", CultureInfo.InvariantCulture) // quantities keep up to 3dp
        },
        int i => i.ToString("N0", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>True when the column is right-aligned (numbers); identifiers & names stay left.</summary>
    public static bool IsNumeric(ReportColumnKind kind) => kind is
        ReportColumnKind.Money or ReportColumnKind.Integer
        or ReportColumnKind.Quantity or ReportColumnKind.Percent;
}
