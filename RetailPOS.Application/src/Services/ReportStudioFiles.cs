using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Serialises a <see cref="StudioReportDefinition"/> to a shareable <c>.bqreport</c>
/// file, and back.
/// </summary>
public static class ReportStudioFiles
{
    /// <summary>
    /// The download file extension; Format below is the envelope marker that FromFile checks.
    /// </summary>
    public const string Extension = ".bqreport";
    private const string Format = "bqreport";

    // Shared with the stored definition, so an enum crosses the wire as its name.
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Writes the bare definition with no envelope, so the output cannot be read back by FromFile.
    /// </summary>
    public static string Serialize(StudioReportDefinition definition) =>
        JsonSerializer.Serialize(definition, Json);

    /// <summary>
    /// A JSON literal null deserialises to null and is turned into an exception here; malformed
    /// JSON throws JsonException instead.
    /// </summary>
    public static StudioReportDefinition Deserialize(string json) =>
        JsonSerializer.Deserialize<StudioReportDefinition>(json, Json)
        ?? throw new InvalidOperationException("The report definition is empty.");

    /// <summary>Wraps a definition in the file envelope, for download.</summary>
    public static string ToFile(StudioReportDefinition definition) =>
        JsonSerializer.Serialize(
            new Envelope
            {
                Format = Format,
                FormatVersion = 1,
                ExportedAt = DateTime.Now,
                Report = definition,
            },
            new JsonSerializerOptions(Json) { WriteIndented = true });

    /// <summary>
    /// Reads a file's definition out. Throws when the file is not a Report Studio
    /// file at all — e.g. a report definition pasted into the wrong import box.
    /// </summary>
    public static StudioReportDefinition FromFile(string text)
    {
        // Both a parse failure and a wrong shape produce the same message, so the caller sees one
        // error for any file that is not a Report Studio file.
        Envelope? envelope;
        try { envelope = JsonSerializer.Deserialize<Envelope>(text, Json); }
        catch (JsonException) { throw new InvalidOperationException("This is not a Report Studio file."); }
        // A bare definition has no Format property, so it fails here. A blank SourceId also fails
        // even when the envelope is otherwise valid.
        if (envelope?.Format != Format || envelope.Report == null
            || string.IsNullOrWhiteSpace(envelope.Report.SourceId))
            throw new InvalidOperationException("This is not a Report Studio file.");
        return envelope.Report;
    }

    /// <summary>Renders a result as CSV — values only, never a total it would have to recompute.</summary>
    public static string ToCsv(StudioResultDto result, IReadOnlyList<string> headers,
        Func<string, string>? valueLabel = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", headers.Select(Cell)));
        foreach (var row in result.Rows)
        {
            // A group header takes up one cell and has no trailing commas.
            if (row.Kind == StudioRowKind.GroupHeader)
            {
                // A section's name in the first column; the rest of the line stays
                // empty so a spreadsheet still imports a rectangular table.
                sb.AppendLine(Cell(row.Label ?? string.Empty));
                continue;
            }

            // Cells are matched to Columns by index, so a row must not have more cells than the
            // result has columns.
            var cells = row.Cells.Select((v, i) => FormatCell(v, result.Columns[i], valueLabel)).ToArray();
            // A subtotal or other non-data row puts its label into an empty first cell; data rows
            // never do.
            if (row.Kind != StudioRowKind.Detail && row.Label != null
                && cells.Length > 0 && string.IsNullOrEmpty(cells[0]))
                cells[0] = row.Label;
            sb.AppendLine(string.Join(",", cells.Select(Cell)));
        }
        return sb.ToString();
    }

    private static string FormatCell(object? value, StudioColumnOutDto col, Func<string, string>? valueLabel)
    {
        switch (value)
        {
            case null: return string.Empty;
            // The label is applied only to string values in Code columns; any other type in a Code
            // column falls through to the normal formatting below.
            case string s when col.Kind == StudioFieldKind.Code && valueLabel != null:
                return valueLabel(s);
            case DateTime d:
                return col.Kind == StudioFieldKind.Date
                    ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Rounds to the column's decimal count but adds no padding or separators, so 2.5 with
            // Decimals 2 is written as 2.5.
            case decimal m:
                return Math.Round(m, col.Decimals).ToString(CultureInfo.InvariantCulture);
            // Booleans are written as 1/0 so a spreadsheet can sum them; Display shows a tick
            // instead.
            case bool b:
                return b ? "1" : "0";
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString() ?? string.Empty;
        }
    }

    private static string Cell(string s) =>
        s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>One display string per cell, formatted by the column's declared kind.</summary>
    public static string Display(object? value, StudioColumnOutDto column) => value switch
    {
        null => string.Empty,
        DateTime d => column.Kind == StudioFieldKind.Date
            ? d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
            : d.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture),
        decimal m => column.Kind == StudioFieldKind.Percent
            ? m.ToString("N" + column.Decimals, CultureInfo.InvariantCulture) + "%"
            : m.ToString("N" + column.Decimals, CultureInfo.InvariantCulture),
        int i => i.ToString("N0", CultureInfo.InvariantCulture),
        bool b => b ? "✓" : string.Empty,
        _ => value.ToString() ?? string.Empty,
    };

    public static bool IsNumeric(StudioFieldKind kind) =>
        kind is StudioFieldKind.Integer or StudioFieldKind.Money
            or StudioFieldKind.Percent or StudioFieldKind.Quantity;

    /// <summary>
    /// ExportedAt is informational only; FromFile reads just Format and Report.
    /// </summary>
    private sealed class Envelope
    {
        public string Format { get; set; } = string.Empty;
        public int FormatVersion { get; set; }
        public DateTime ExportedAt { get; set; }
        public StudioReportDefinition? Report { get; set; }
    }
}
