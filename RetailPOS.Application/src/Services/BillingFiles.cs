/*
 * Turns bill designs and finished bills into compact JSON and back, using one shared set of
 * options in which enums are written by name and null properties are left out. Clone makes a copy
 * of a design by serializing it and reading it back. ToFile wraps a design in an indented envelope
 * that carries a format tag, a version and the export time. FromFile reads that envelope back,
 * rejects text without the tag, and returns the design with its scope lists emptied. ToCsv
 * flattens a bill into comma-separated text, and Cell quotes each value.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Reads and writes bill design files (.bqbill, JSON inside) — so a bill laid out on one
/// computer can be loaded on another.
/// </summary>
public static class BillingFiles
{
    public const string Extension = ".bqbill";

    private const string FormatName = "bqbill";

    /// <summary>
    /// ToFile copies these options and turns indenting on. Everything else reads and writes compact
    /// JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(BillingDefinition definition)
        => JsonSerializer.Serialize(definition, Json);

    /// <summary>
    /// JSON that is the literal null makes the deserializer return null, and that case becomes this
    /// exception. Malformed JSON raises a JsonException, which is not caught here.
    /// </summary>
    public static BillingDefinition Deserialize(string json)
        => JsonSerializer.Deserialize<BillingDefinition>(json, Json)
            ?? throw new InvalidOperationException("The bill design is empty.");

    /// <summary>
    /// The copy is rebuilt from JSON text, so it holds only what the serializer writes and shares
    /// no object references with the original.
    /// </summary>
    public static BillingDefinition Clone(BillingDefinition definition)
        => Deserialize(Serialize(definition));

    public static string SerializeBill(BillDocumentDto bill)
        => JsonSerializer.Serialize(bill, Json);

    public static BillDocumentDto DeserializeBill(string json)
        => JsonSerializer.Deserialize<BillDocumentDto>(json, Json)
            ?? throw new InvalidOperationException("The bill is empty.");

    public static string ToFile(BillingDefinition definition)
    {
        // Format is the tag that FromFile checks. FormatVersion is always 1, and ExportedAt is the
        // local clock time.
        var wrapper = new
        {
            Format = FormatName,
            FormatVersion = 1,
            ExportedAt = DateTime.Now,
            Design = definition
        };
        var pretty = new JsonSerializerOptions(Json) { WriteIndented = true };
        return JsonSerializer.Serialize(wrapper, pretty);
    }

    /// <summary>
    /// Reads a design file; the imported design keeps no product, category or
    /// warehouse scopes.
    /// </summary>
    public static BillingDefinition FromFile(string text)
    {
        WrapperIn? wrapper;
        try
        {
            wrapper = JsonSerializer.Deserialize<WrapperIn>(text, Json);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("This is not a bill design file.");
        }
        // Text that is valid JSON but has no Format, a different Format or no Design gets the same
        // message as unparsable text.
        if (wrapper?.Format != FormatName || wrapper.Design == null)
            throw new InvalidOperationException("This is not a bill design file.");
        // Whatever the file held, the returned design always has empty product, excluded-product,
        // category and warehouse lists.
        wrapper.Design.ProductIds.Clear();
        wrapper.Design.ExcludedProductIds.Clear();
        wrapper.Design.CategoryIds.Clear();
        wrapper.Design.WarehouseIds.Clear();
        return wrapper.Design;
    }

    /// <summary>
    /// FormatVersion and ExportedAt are read into this class but never checked.
    /// </summary>
    private sealed class WrapperIn
    {
        public string Format { get; set; } = string.Empty;
        public int FormatVersion { get; set; }
        public DateTime ExportedAt { get; set; }
        public BillingDefinition? Design { get; set; }
    }

    /// <summary>
    /// The header line is title, bill number and billed-to. Each section follows a blank line, with
    /// its title, a line of column headers and then its rows. Summary lines come last as
    /// label,value pairs.
    /// </summary>
    public static string ToCsv(BillDocumentDto bill)
    {
        var output = new StringBuilder();
        output.AppendLine(Cell(bill.Title) + "," + Cell(bill.BillNo) + "," + Cell(bill.BilledTo));
        foreach (var section in bill.Sections)
        {
            output.AppendLine();
            output.AppendLine(Cell(section.Title));
            output.AppendLine(string.Join(",", section.Columns.Select(c => Cell(c.Header))));
            foreach (var row in section.Rows)
            {
                if (row.Type == BillRowType.Group)
                {
                    output.AppendLine(Cell(row.Label ?? string.Empty));
                    continue;
                }
                // For column i, a decimal in Numbers wins over Text, and a missing value gives an
                // empty cell. For example, Numbers [null, 12.5] with Text ["Milk"] gives
                // Milk,12.5. The invariant culture keeps '.' as the decimal point.
                var cells = section.Columns.Select((c, i) =>
                    i < row.Numbers.Count && row.Numbers[i] is decimal n ? n.ToString(CultureInfo.InvariantCulture)
                    : i < row.Text.Count ? row.Text[i] ?? string.Empty : string.Empty).ToArray();
                // Rows that are neither Group nor Detail put their label in the first cell, but
                // only if that cell is empty.
                if (row.Type != BillRowType.Detail && row.Label is not null && cells.Length > 0 && cells[0].Length == 0)
                    cells[0] = row.Label;
                output.AppendLine(string.Join(",", cells.Select(Cell)));
            }
        }
        if (bill.SummaryLines.Count > 0)
        {
            output.AppendLine();
            foreach (var fact in bill.SummaryLines) output.AppendLine(Cell(fact.Label) + "," + Cell(fact.Value));
        }
        return output.ToString();
    }

    /// <summary>
    /// A value is quoted only if it holds a comma, a quote or a line break, and inner quotes are
    /// doubled. For example, 2" pipe becomes "2"" pipe".
    /// </summary>
    private static string Cell(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
