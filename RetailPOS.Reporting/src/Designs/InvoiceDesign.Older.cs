/*
 * Holds a complete invoice layout as a tree of option sections and round-trips it through JSON
 * using one shared set of serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetailPOS.Reporting.Designs;

/// <summary>An invoice layout design, stored as JSON.</summary>
public sealed class InvoiceDesign
{
    /// <summary>
    /// Camel-case names, enums as strings and omitted nulls; FromJson uses the same options so
    /// ToJson output reads back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "Standard";
    public PageOptions Page { get; set; } = new();
    public ThemeOptions Theme { get; set; } = new();
    public HeaderOptions Header { get; set; } = new();
    public TitleOptions Title { get; set; } = new();
    public InfoOptions Info { get; set; } = new();
    public ItemsTableOptions Items { get; set; } = new();
    public TotalsOptions Totals { get; set; } = new();
    public FooterOptions Footer { get; set; } = new();

    public static InvoiceDesign Standard() => new();

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// A literal JSON null deserializes to null and becomes InvalidDataException; properties
    /// missing from the JSON keep their initializer defaults.
    /// </summary>
    public static InvoiceDesign FromJson(string json) =>
        JsonSerializer.Deserialize<InvoiceDesign>(json, JsonOptions)
        ?? throw new InvalidDataException("The design file is empty.");
}
