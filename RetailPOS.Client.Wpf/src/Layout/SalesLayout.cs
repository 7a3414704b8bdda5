using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// How the Sales screen is drawn: one style per panel, the product tiles, the category tabs, the cart's
/// columns and rows, and the split between the panels. A property left out of the file keeps its
/// Standard value.
/// </summary>
public sealed class SalesLayout
{
    public const double MinRightShare = 0.18;
    public const double MaxRightShare = 0.6;
    public const double MinProductShare = 0.2;
    public const double MaxProductShare = 0.85;

    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "Standard";

    /// <summary>The right panel's share of the width. Null means Standard.</summary>
    public double? RightPanelShare { get; set; }
    /// <summary>The product area's share of the height. Null means Standard.</summary>
    public double? ProductAreaShare { get; set; }
    /// <summary>The height of one cart row. Null means Standard.</summary>
    public double? CartRowHeight { get; set; }

    /// <summary>Keyed by panel. Only panels that differ from Standard are written.</summary>
    public Dictionary<string, PanelStyle> Panels { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The product tiles.</summary>
    public CardOptions Cards { get; set; } = new();
    public CategoryTabOptions CategoryTabs { get; set; } = new();
    /// <summary>Which columns the cart has, whether each shows, how wide it is. Written only when it
    /// differs from the standard columns.</summary>
    public List<CartColumnOption> CartColumns { get; set; } = new();
    /// <summary>Keyed by row. Only rows that differ from Standard are written.</summary>
    public Dictionary<string, ItemStyle> Items { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Where the advanced screen's sections sit (side panel, header, cart above cards).</summary>
    public ArrangementOptions Arrangement { get; set; } = new();

    /// <summary>The simple screen's options (tiles, cart side, toolbar and search places).</summary>
    public SimpleScreenOptions Simple { get; set; } = new();

    public SalesLayout()
    {
    }

    /// <summary>
    /// A layout exactly as a fresh install draws the Sales screen.
    /// </summary>
    public static SalesLayout Standard() => new();

    /// <summary>The style of one part of the screen, creating it empty (= Standard) if it is not there.</summary>
    public ItemStyle Item(string key)
    {
        if (!Items.TryGetValue(key, out var style))
        {
            Items[key] = style = new ItemStyle();
        }
        return style;
    }

    /// <summary>Null when the row is Standard.</summary>
    public ItemStyle? FindItem(string key)
        => Items.TryGetValue(key, out var style) && !style.IsStandard ? style : null;

    /// <summary>
    /// This layout's columns, in its own order, with anything it does not know about left out and one
    /// it lacks put back at its place.
    /// </summary>
    public List<CartColumnOption> CartColumnsInOrder()
    {
        var known = SalesCartColumns.All.Select(c => c.Key).ToList();
        // Duplicate keys keep only their first entry, so each column appears once.
        var saved = CartColumns.Where(c => known.Contains(c.Key)).GroupBy(c => c.Key)
            .Select(g => g.First()).ToList();
        foreach (var missing in known.Where(k => saved.All(s => s.Key != k)))
        {
            // A missing column goes back at its standard index, or at the end when fewer columns
            // are kept.
            saved.Insert(Math.Min(known.IndexOf(missing), saved.Count), new CartColumnOption { Key = missing });
        }
        return saved;
    }

    /// <summary>The style of one panel, creating it empty (= Standard) if it is not there.</summary>
    public PanelStyle Panel(string key)
    {
        if (!Panels.TryGetValue(key, out var style))
        {
            Panels[key] = style = new PanelStyle();
        }
        return style;
    }

    /// <summary>Null when this layout leaves the panel at Standard.</summary>
    public PanelStyle? Find(string key)
        => Panels.TryGetValue(key, out var style) && !style.IsStandard ? style : null;

    /// <summary>The layout as JSON, with only what differs from Standard written.</summary>
    public string ToJson()
    {
        // The columns count as standard only when the order matches and every saved column is
        // visible with no width of its own.
        var standardColumns = CartColumnsInOrder().Select(c => c.Key).SequenceEqual(SalesCartColumns.All.Select(c => c.Key))
            && CartColumns.All(c => c.Visible && !c.Width.HasValue);
        return JsonSerializer.Serialize(new SalesLayout
        {
            SchemaVersion = SchemaVersion,
            Name = Name,
            RightPanelShare = RightPanelShare,
            ProductAreaShare = ProductAreaShare,
            Panels = new Dictionary<string, PanelStyle>(
                Panels.Where(p => !p.Value.IsStandard).OrderBy(p => p.Key, StringComparer.Ordinal), StringComparer.Ordinal),
            Cards = Cards.IsStandard ? null! : Cards,
            CategoryTabs = CategoryTabs.IsStandard ? null! : CategoryTabs,
            CartColumns = standardColumns ? null! : CartColumns,
            CartRowHeight = CartRowHeight,
            Items = new Dictionary<string, ItemStyle>(
                Items.Where(i => !i.Value.IsStandard).OrderBy(i => i.Key, StringComparer.Ordinal), StringComparer.Ordinal),
            Arrangement = Arrangement.IsStandard ? null! : Arrangement,
            Simple = Simple.IsStandard ? null! : Simple,
        }, Json);
    }

    /// <summary>
    /// Opens a layout from JSON, keeping its numbers within their limits.
    /// </summary>
    public static SalesLayout FromJson(string json)
    {
        var layout = JsonSerializer.Deserialize<SalesLayout>(json, Json)
            ?? throw new InvalidDataException("The layout is empty.");
        // The dictionary is rebuilt with the ordinal comparer, because the deserialiser's
        // dictionary ignores the initialiser's comparer.
        layout.Panels = new Dictionary<string, PanelStyle>(layout.Panels ?? new Dictionary<string, PanelStyle>(), StringComparer.Ordinal);
        if (layout.RightPanelShare is { } right)
        {
            // A hand-edited or older file can carry any number, so both shares are pulled back
            // into the range the screen supports.
            layout.RightPanelShare = Math.Clamp(right, MinRightShare, MaxRightShare);
        }
        if (layout.ProductAreaShare is { } product)
        {
            layout.ProductAreaShare = Math.Clamp(product, MinProductShare, MaxProductShare);
        }
        foreach (var panel in layout.Panels.Values)
        {
            panel.TextScale = Math.Clamp(panel.TextScale, 0.8, 1.6);
        }
        layout.Cards ??= new CardOptions();
        layout.Cards.Columns = Math.Clamp(layout.Cards.Columns, 0, 8);
        layout.Cards.NameLines = Math.Clamp(layout.Cards.NameLines, 1, 4);
        layout.CategoryTabs ??= new CategoryTabOptions();
        layout.CartColumns ??= [];
        layout.Arrangement ??= new ArrangementOptions();
        layout.Arrangement.Normalize();
        layout.Simple ??= new SimpleScreenOptions();
        layout.Simple.Normalize();
        // A column that may not be hidden is always shown again, whatever the file says.
        foreach (var column in layout.CartColumns.Where(c =>
                     SalesCartColumns.Find(c.Key) is { CanHide: false }))
        {
            column.Visible = true;
        }
        layout.Items = new Dictionary<string, ItemStyle>(layout.Items ?? new Dictionary<string, ItemStyle>(), StringComparer.Ordinal);
        foreach (var (key, item) in layout.Items)
        {
            // The same holds for rows: one that may not be hidden cannot stay hidden through the
            // file.
            if (SalesItems.Find(key) is { CanHide: false })
            {
                item.Hidden = false;
            }
        }
        return layout;
    }

    /// <summary>
    /// Opens a layout, or falls back to <see cref="Standard"/> when it is empty or cannot be read.
    /// </summary>
    public static SalesLayout FromJsonOrStandard(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Standard();
        }
        try
        {
            // Any failure, including malformed JSON or a null document, falls back to Standard
            // instead of stopping the screen.
            return FromJson(json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning("Sales screen layout could not be read, using Standard: " + ex.Message);
            return Standard();
        }
    }

    /// <summary>A deep copy, made through serialisation.</summary>
    public SalesLayout Clone() => FromJson(ToJson());

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, // a layout file only says what it changes
    };
}
