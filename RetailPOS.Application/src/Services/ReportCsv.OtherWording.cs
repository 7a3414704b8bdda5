using System.Globalization;
using System.Text;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Renders a <see cref="ReportResultDto"/> as CSV for Excel. The caller supplies the column
/// headers, so the export matches the grid, computed totals included, with nothing
/// re-aggregated.
/// RFC-4180: a value containing a comma, quote, or line break is quoted, and an
/// internal quote is doubled. Dates and numbers are invariant-culture; percentages
/// keep their sign (e.g. -16.36).
/// </summary>
public static class ReportCsv
{
    /// <param name="valueLabel">
    /// Optional translator for Code-kind column values (a transaction-type code such as
    /// SALES_INV → "Sales Invoice"), so a translated export mirrors the grid.
    /// </param>
    public static string Build(ReportResultDto result, IReadOnlyList<string> headers,
        string totalLabel = "Total", Func<string, string>? valueLabel = null)
    {
        var sb = new StringBuilder();
        // Headers go through the same quoting as data, so a translated header containing a comma
        // stays one column.
        sb.AppendLine(string.Join(",", headers.Select(Cell)));
        foreach (var row in result.Rows)
        {
            // Row values are matched to Columns by position, so every row must have no more cells
            // than there are columns. A translated Code value skips kind formatting and is only
            // quoted.
            sb.AppendLine(string.Join(",", row.Select((v, i) =>
                result.Columns[i].Kind == ReportColumnKind.Code
                    && v is string code && valueLabel != null
                    ? Cell(valueLabel(code))
                    : Cell(Cell(v, result.Columns[i].Kind)))));
        }
        // A totals line is written only when at least one total is present; an all-null totals
        // list adds no line at all.
        if (result.Totals.Any(t => t != null))
        {
            var cells = result.Totals
                .Select((v, i) => Cell(v, result.Columns[i].Kind)).ToArray();
            // The label goes into the first column only when that cell is empty, so a real
            // first-column total is never overwritten.
            if (cells.Length > 0 && string.IsNullOrEmpty(cells[0]))
                cells[0] = totalLabel;
            sb.AppendLine(string.Join(",", cells.Select(Cell)));
        }
        return sb.ToString();
    }

    /// <summary>One data cell, before the quoting CSV itself imposes.</summary>
    public static string Cell(object? value, ReportColumnKind kind)
    {
        string text;
        // A Date column drops the time; any other kind keeps hours and minutes, e.g. 2024-03-05
        // 14:30.
        if (value is DateTime d)
            text = kind == ReportColumnKind.Date
                ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        else if (value is decimal dec)
            text = kind is ReportColumnKind.Money or ReportColumnKind.Percent
                ? Math.Round(dec, 2).ToString("0.00", CultureInfo.InvariantCulture)
                : dec.ToString("0.###", CultureInfo.InvariantCulture);
        else if (value is IFormattable f)
            text = f.ToString(null, CultureInfo.InvariantCulture);
        else
            text = value?.ToString() ?? string.Empty;
        return text;
    }

    /// <summary>
    /// Quotes only when needed: a"b becomes "a""b" and plain text passes through unchanged.
    /// </summary>
    private static string Cell(string s) =>
        s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
}
