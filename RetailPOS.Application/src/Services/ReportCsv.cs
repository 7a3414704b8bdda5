using System.Globalization;
using System.Text;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// RFC-4180 CSV from a <see cref="ReportResultDto"/> so every report screen exports
/// the same way.
///
/// <para>
/// The UI hands its <i>display</i> headers and code labels in, so the CSV carries the
/// same column titles and resolved codes as the screen. Codes are resolved through the
/// same resolver the UI uses.
/// </para>
/// </summary>
public static class ReportCsv
{
    /// <param name="headers">Column titles, same count/order as <see cref="ReportResultDto.Columns"/>.</param>
    /// <param name="totalLabel">Label written into the totals row's first cell when that cell is empty.</param>
    public static string Build(
        ReportResultDto result,
        IReadOnlyList<string> headers,
        string totalLabel = "Total",
        Func<string, string>? valueLabel = null)
    {
        // AppendLine ends each line with Environment.NewLine, which is CRLF on Windows and LF
        // elsewhere.
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", headers.Select(Esc)));
        foreach (var row in result.Rows)
        {
            // Each value at index c is typed by Columns[c], so a row longer than Columns throws.
            // Only string values in Code columns go through valueLabel; everything else gets the
            // invariant Cell format.
            sb.AppendLine(string.Join(",", row.Select((v, c) => Esc(
                result.Columns[c].Kind == ReportColumnKind.Code && v is string code && valueLabel is not null
                    ? valueLabel(code)
                    : Cell(v, result.Columns[c].Kind)))));
        }
        // If every total is null, no totals row is written.
        if (result.Totals.Any(t => t is not null))
        {
            var t = result.Totals.Select((v, c) => Cell(v, result.Columns[c].Kind)).ToArray();
            // Example: totals [null, 1500.5] in a Money column become ["", "1500.50"], then the
            // label fills the first cell. A non-empty first total keeps its value and the label is
            // dropped.
            if (t.Length > 0 && string.IsNullOrEmpty(t[0])) t[0] = totalLabel;
            sb.AppendLine(string.Join(",", t.Select(Esc)));
        }
        return sb.ToString();
    }

    /// <summary>Raw, machine-safe value formatting (dates ISO, decimals invariant) — never localised.</summary>
    public static string Cell(object? value, ReportColumnKind kind) => value switch
    {
        null => string.Empty,
        DateTime d => kind == ReportColumnKind.Date
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        decimal m =>
            kind is ReportColumnKind.Money or ReportColumnKind.Percent
                ? Math.Round(m, 2).ToString("0.00", CultureInfo.InvariantCulture)
                : m.ToString("0.###", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Embedded quotes are doubled inside the wrapping quotes, so 5" pipe becomes "5"" pipe".
    /// </summary>
    private static string Esc(string s) => s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
        ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
