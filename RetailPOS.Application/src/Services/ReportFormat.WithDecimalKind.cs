/*
 * Turns a report cell value into its on-screen text, choosing the format by the value's runtime
 * type and the column's kind. It always uses invariant culture, so the output never depends on the
 * server's locale. IsNumeric tells the grid which kinds to right-align.
 */
using System.Globalization;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Display formatting for a report cell. Culture-invariant.
/// </summary>
public static class ReportFormat
{
    /// <summary>
    /// A decimal is formatted by kind: Money 1234.5 gives 1,234.50, Percent -16.356 gives -16.36%,
    /// and Integer rounds with grouping. An int always gets N0, whatever the kind, and null gives
    /// an empty string.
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
            _ => m.ToString("#,##0.###", CultureInfo.InvariantCulture),
        },
        int i => i.ToString("N0", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>True for kinds the grid should right-align.</summary>
    public static bool IsNumeric(ReportColumnKind kind) =>
        kind is ReportColumnKind.Integer or ReportColumnKind.Money
            or ReportColumnKind.Percent or ReportColumnKind.Decimal;
}
