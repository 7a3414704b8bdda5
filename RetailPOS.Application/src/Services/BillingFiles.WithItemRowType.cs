/*
 * Turns bill designs and generated bills into text and back. Serialize and Deserialize, and their
 * Bill counterparts, share the compact Json options, and Clone round-trips a design through them
 * to copy it. ToFile wraps a design in a tagged envelope for export. FromFile accepts only text
 * carrying that tag and a design, and it empties the design's product, category and warehouse
 * lists before returning it. ToCsv lays a generated bill out as rows and passes every value
 * through Cell for quoting.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Saving a design for another device/shop, and rendering a generated bill to CSV.</summary>
public static class BillingFiles
{
    public const string Extension = ".bqbill";
    private const string Format = "bqbill";

    /// <summary>
    /// Shared settings: enums are written as their names and null properties are left out, so text
    /// written with these options reads back with the same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(BillingDefinition definition) => JsonSerializer.Serialize(definition, Json);

    public static BillingDefinition Deserialize(string json) =>
        JsonSerializer.Deserialize<BillingDefinition>(json, Json)
        ?? throw new InvalidOperationException("The bill design is empty.");

    /// <summary>
    /// Copying by round-trip means the result shares no objects with the input, as far as the JSON
    /// covers it.
    /// </summary>
    public static BillingDefinition Clone(BillingDefinition definition) => Deserialize(Serialize(definition));

    public static string SerializeBill(BillDocumentDto bill) => JsonSerializer.Serialize(bill, Json);

    public static BillDocumentDto DeserializeBill(string json) =>
        JsonSerializer.Deserialize<BillDocumentDto>(json, Json)
        ?? throw new InvalidOperationException("The bill is empty.");

    /// <summary>What gets written to a .bqbill file: the design plus enough to say where it came from.</summary>
    private sealed class BillingFileShape
    {
        public string Format { get; set; } = string.Empty;
        public int FormatVersion { get; set; }
        public DateTime ExportedAt { get; set; }
        public BillingDefinition? Design { get; set; }
    }

    /// <summary>
    /// The options are copied so the export is indented while the shared Json options stay compact.
    /// </summary>
    public static string ToFile(BillingDefinition definition) => JsonSerializer.Serialize(
        new BillingFileShape
        {
            Format = Format,
            FormatVersion = 1,
            ExportedAt = DateTime.Now,
            Design = definition,
        },
        new JsonSerializerOptions(Json) { WriteIndented = true });

    public static BillingDefinition FromFile(string text)
    {
        BillingFileShape? shape;
        try
        {
            shape = JsonSerializer.Deserialize<BillingFileShape>(text, Json);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("This is not a bill design file.");
        }

        // Rejects text whose tag differs, text that holds no design, and text that parses to null,
        // such as the literal null.
        if (shape?.Format != Format || shape.Design is null)
        {
            throw new InvalidOperationException("This is not a bill design file.");
        }

        var design = shape.Design;
        // A design is not tied to any particular business, so import clears the pickers.
        design.ProductIds.Clear();
        design.ExcludedProductIds.Clear();
        design.CategoryIds.Clear();
        design.WarehouseIds.Clear();
        return design;
    }

    /// <summary>A generated bill as CSV — section titles, column heads, every line and the totals.</summary>
    public static string ToCsv(BillDocumentDto bill)
    {
        var csv = new StringBuilder();

        csv.AppendLine($"{Cell(bill.Title)},{Cell(bill.BillNo)},{Cell(bill.BilledTo)}");

        foreach (var section in bill.Sections)
        {
            csv.AppendLine();
            csv.AppendLine(Cell(section.Title));
            csv.AppendLine(string.Join(",", section.Columns.Select(c => Cell(c.Header))));

            foreach (var row in section.Rows)
            {
                // A group row is just its label on a line of its own.
                if (row.Type == BillRowType.Group)
                {
                    csv.AppendLine(Cell(row.Label ?? string.Empty));
                    continue;
                }

                // Each column takes the row's number at that index, else its text, else an empty
                // cell. For example, Numbers [null, 2.5] and Text ["Tea"] under two columns give
                // Tea,2.5. Numbers use the invariant culture, so a comma never appears as the
                // decimal mark.
                var cells = section.Columns
                    .Select((column, i) => i < row.Numbers.Count && row.Numbers[i] is { } number
                        ? number.ToString(CultureInfo.InvariantCulture)
                        : i < row.Text.Count ? row.Text[i] ?? string.Empty : string.Empty)
                    .ToArray();

                // For non-item lines the label goes into the first column when that is empty.
                if (row.Type != BillRowType.Item && row.Label is not null && cells.Length > 0 && cells[0].Length == 0)
                {
                    cells[0] = row.Label;
                }

                csv.AppendLine(string.Join(",", cells.Select(Cell)));
            }
        }

        if (bill.SummaryLines.Count > 0)
        {
            csv.AppendLine();
            foreach (var line in bill.SummaryLines)
            {
                csv.AppendLine($"{Cell(line.Label)},{Cell(line.Value)}");
            }
        }

        return csv.ToString();
    }

    /// <summary>
    /// Quotes a value only when it holds a comma, a quote or a line break, and doubles any quotes
    /// inside: a"b becomes "a""b".
    /// </summary>
    private static string Cell(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? value
            : $"\"{value.Replace("\"", "\"\"")}\"";
}
