/*
 * Defines the editable form model (a design holding pages of positioned blocks, with the page size
 * in millimetres) and its JSON round trip. The converter attached to FormDesign writes the
 * top-level title, page size and Pages. It reads either that shape or an older shape with one
 * top-level Blocks array, which it wraps into a single page. Pages and blocks themselves go
 * through the default serializer with the caller's options, so only the top-level names are fixed.
 */
namespace BubbleSheetStudio.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

public class FormBlock
{
    /// <summary>
    /// Each new block gets a fresh id of 32 hex digits with no hyphens, and the layout code stamps
    /// this id on every bubble it generates for the block.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = string.Empty;
    public BlockType Type { get; set; } = BlockType.NumericDigitGrid;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 60.0;
    public double Height { get; set; } = 24.0;
    /// <summary>
    /// For digit and letter grids this is the number of columns; the layout calculator still draws
    /// one column when it is zero or negative.
    /// </summary>
    public int DigitCount { get; set; } = 4;
    public List<string> Choices { get; set; } = new();
    public bool IsRequired { get; set; } = true;
    public int DecimalPlaces { get; set; } = 0;
    public string? HostFieldKey { get; set; }
}

public class FormPage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "Page 1";
    public List<FormBlock> Blocks { get; set; } = new();
}

[JsonConverter(typeof(FormDesignJsonConverter))]
public class FormDesign
{
    public string Title { get; set; } = "Untitled Form";
    public double PageWidthMm { get; set; } = 210;
    public double PageHeightMm { get; set; } = 297;
    /// <summary>
    /// Starts with one empty page so a new design is never pageless; Read below keeps the same
    /// guarantee for loaded designs.
    /// </summary>
    public List<FormPage> Pages { get; set; } = new() { new FormPage() };
}

public class FormDesignJsonConverter : JsonConverter<FormDesign>
{
    public override FormDesign? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is buffered into a JsonDocument so properties can be looked up by name
        // in any order.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // Lookups are case-sensitive and ignore the options' naming policy. A missing or null
        // Title falls back to the default, and a non-numeric page size makes GetDouble throw.
        var design = new FormDesign
        {
            Title = root.TryGetProperty("Title", out var titleProp) ? titleProp.GetString() ?? "Untitled Form" : "Untitled Form",
            PageWidthMm = root.TryGetProperty("PageWidthMm", out var wProp) ? wProp.GetDouble() : 210,
            PageHeightMm = root.TryGetProperty("PageHeightMm", out var hProp) ? hProp.GetDouble() : 297
        };

        if (root.TryGetProperty("Pages", out var pagesProp))
        {
            // Pages wins when both Pages and Blocks are present. Deserializing List<FormPage> with
            // the same options does not re-enter this converter, which is bound only to
            // FormDesign. A JSON null yields an empty list, which is repaired below.
            design.Pages = JsonSerializer.Deserialize<List<FormPage>>(pagesProp.GetRawText(), options) ?? new List<FormPage>();
        }
        else if (root.TryGetProperty("Blocks", out var blocksProp))
        {
            // Migrate from legacy single-page format
            var blocks = JsonSerializer.Deserialize<List<FormBlock>>(blocksProp.GetRawText(), options) ?? new List<FormBlock>();
            design.Pages = new List<FormPage>
            {
                new FormPage { Title = "Page 1", Blocks = blocks }
            };
        }

        // Reached only when Pages was an empty or null array, because the Blocks path always
        // builds one page and input with neither key keeps the initializer's single page.
        if (design.Pages.Count == 0)
        {
            design.Pages.Add(new FormPage());
        }

        return design;
    }

    public override void Write(Utf8JsonWriter writer, FormDesign value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("Title", value.Title);
        writer.WriteNumber("PageWidthMm", value.PageWidthMm);
        writer.WriteNumber("PageHeightMm", value.PageHeightMm);
        // Pages is written through the serializer with the same options, so naming policy and
        // other settings apply inside pages and blocks while the top-level names stay fixed.
        writer.WritePropertyName("Pages");
        JsonSerializer.Serialize(writer, value.Pages, options);
        writer.WriteEndObject();
    }
}
