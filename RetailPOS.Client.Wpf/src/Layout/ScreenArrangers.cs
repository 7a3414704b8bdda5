using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>Tile display styles for the simple screen (owner-facing preference).</summary>
public static class SimpleTileStyles
{
    public const string Text       = "Text";        // colored rectangle + product name
    public const string Picture    = "Picture";     // product picture + name below
    public const string PictureFill = "PictureFill"; // product picture filling the tile

    public static IReadOnlyList<string> All { get; } = [Text, Picture, PictureFill];
}

/// <summary>Places a part of the simple screen can take.</summary>
public static class SimplePlaces
{
    public const string Top           = "Top";           // as a full-width strip above the catalog
    public const string Start         = "Start";         // as a vertical column at the start
    public const string End           = "End";           // as a vertical column at the end

    public static IReadOnlyList<string> All { get; } = [Top, Start, End];
}

/// <summary>Everything about ONE sale-pane arrangement — the places its parts take, the side panel's mode and its section
/// order — as one value. A default-constructed instance is the standard shape.</summary>
public sealed class ArrangementOptions
{
    /// <summary>Side panel at the start edge instead of the end.</summary>
    public bool SidePanelAtStart { get; set; }
    /// <summary>Header at the bottom instead of the top.</summary>
    public bool HeaderAtBottom { get; set; }
    /// <summary>Cart above the product cards.</summary>
    public bool CartAboveCards { get; set; }

    /// <summary>True when EVERY part is at its standard place.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsStandard => !SidePanelAtStart && !HeaderAtBottom && !CartAboveCards && SectionOrder.Count == 0 && SidePanelMode == SidePanelModes.Docked;

    /// <summary>The side panel's sections in display order: the stored order (known keys only, no duplicates) followed by the
    /// remaining sections in their canonical order.</summary>
    public List<string> SectionsInOrder()
    {
        // Distinct keeps the first occurrence, and stored keys no longer in All are dropped.
        List<string> order = SectionOrder.Where(k => SidePanelSections.All.Contains(k)).Distinct().ToList();
        // Sections missing from the stored order, including ones added to All later, follow in
        // canonical order.
        order.AddRange(SidePanelSections.All.Where(k => !order.Contains(k)));
        return order;
    }

    /// <summary>Moves <paramref name="key"/> in front of <paramref name="beforeKey"/> (null or unknown = to the end).
    /// An order equal to the canonical one is stored as empty.</summary>
    public void MoveSection(string key, string? beforeKey)
    {
        List<string> order = SectionsInOrder();
        // An unknown key leaves the order unchanged.
        if (!order.Remove(key))
            return;
        // IndexOf runs after the removal. For example, moving Actions before Customer gives
        // TodaySummary, Actions, Customer, Totals, Payment. A beforeKey equal to key is no longer
        // found, so the key goes to the end.
        int index = beforeKey is null ? order.Count : order.IndexOf(beforeKey);
        order.Insert(index < 0 ? order.Count : index, key);
        // Storing the canonical order as empty keeps IsStandard true.
        SectionOrder = order.SequenceEqual(SidePanelSections.All) ? new List<string>() : order;
    }

    /// <summary>Repairs values read from storage: unknown panel mode → Docked, unknown/duplicate section keys dropped,
    /// a canonical order stored as empty.</summary>
    public void Normalize()
    {
        if (!SidePanelModes.All.Contains(SidePanelMode))
            SidePanelMode = SidePanelModes.Docked;
        // A missing list in stored JSON can come back null.
        SectionOrder = (SectionOrder ?? new List<string>()).Where(k => SidePanelSections.All.Contains(k)).Distinct().ToList();
        // A stored prefix of the canonical order, such as [TodaySummary, Customer], still yields
        // the canonical order, so it is cleared.
        if (SectionsInOrder().SequenceEqual(SidePanelSections.All))
            SectionOrder = new List<string>();
    }

    /// <summary>Section order as stored; empty = canonical order.</summary>
    public List<string> SectionOrder { get; set; } = new List<string>();

    /// <summary>One of <see cref="SidePanelModes"/>.</summary>
    public string SidePanelMode { get; set; } = SidePanelModes.Docked;
}

/// <summary>The side panel's display modes: <see cref="Docked"/> = always on the side (default), <see cref="Collapsed"/>,
/// <see cref="AutoHide"/>.</summary>
public static class SidePanelModes
{
    public const string Docked    = "Docked";
    public const string Collapsed = "Collapsed";
    public const string AutoHide  = "AutoHide";

    public static IReadOnlyList<string> All { get; } = [Docked, Collapsed, AutoHide];
}

/// <summary>Sections of the side panel (keys stay stable).</summary>
public static class SidePanelSections
{
    /// <summary>The canonical section order. <see cref="ArrangementOptions.SectionOrder"/> stores only a deviation from it.</summary>
    public static IReadOnlyList<string> All { get; } = ["TodaySummary", "Customer", "Totals", "Payment", "Actions"];
}

/// <summary>One category → one color, deterministic so every screen renders the SAME category with the SAME color — identified
/// by the category NAME. Owner overrides (<see cref="SimpleScreenOptions.CategoryColors"/>) win over the palette.</summary>
public static class CategoryPalette
{
    /// <summary>The category's color: the owner's per-category override when valid, else a STABLE pick from the palette — FNV-1a
    /// over the upper-cased name's UTF-16 code units.</summary>
    public static string For(SimpleScreenOptions options, string? categoryName)
    {
        string key = categoryName?.Trim() ?? "";
        // An override is used only when it parses as a color. Otherwise the category falls back to
        // its palette color.
        if (options.CategoryColors.TryGetValue(key, out string? owner) && LayoutColors.TryParse(owner, out _))
            return owner;
        // The name is trimmed and upper-cased before hashing, so "drinks", " Drinks" and "DRINKS"
        // always get the same palette entry. A null or blank name uses the same key as an empty
        // one.
        return Colors[(int)(StableHash(key.ToUpperInvariant()) % (uint)Colors.Count)]; // stable for a given name; different categories spread across the palette
    }

    /// <summary>32-bit FNV-1a hash over the string's characters.</summary>
    public static uint StableHash(string s)
    {
        uint hash = 2166136261u;
        foreach (char ch in s)
        {
            // 32-bit FNV-1a: XOR each UTF-16 code unit, then multiply by the FNV prime, starting
            // from the offset basis above.
            hash ^= ch;
            // The multiply must wrap modulo 2^32. In a checked context it would throw instead.
            hash *= 16777619u;
        }
        return hash;
    }

    /// <summary>Readable foreground for a fill; black when the color is invalid.</summary>
    public static string TextOn(string hex)
    {
        if (!LayoutColors.TryParse(hex, out var parsed))
            return "#000000";
        return LayoutColors.ReadableTextOn(parsed);
    }

    /// <summary>Brush for a category color — "Transparent" when the color is unset/invalid.</summary>
    public static Brush BrushOf(string? hex)
        => LayoutColors.TryParse(hex, out var c) ? LayoutColors.Brush(c, 1d) : System.Windows.Media.Brushes.Transparent;

    /// <summary>The fixed palette (hex, what <see cref="SimpleScreenOptions.CategoryColors"/> stores). Twelve entries.</summary>
    public static IReadOnlyList<string> Colors { get; } = ["#E57373", "#F06292", "#BA68C8", "#7986CB", "#4FC3F7", "#4DB6AC", "#81C784", "#DCE775", "#FFD54F", "#FFB74D", "#A1887F", "#90A4AE"];
}

/// <summary>The single source of layout truth for the simple screen: toolbar position, cart side and width, search position and
/// category strip place. Pure apply over an existing grid — no business logic lives here.</summary>
public static class SimpleScreenArranger
{
    /// <summary>Standard cashier cart width, px.</summary>
    public const double StandardCartWidth = 380;
    /// <summary>Cart minimum width, px.</summary>
    public const double MinCartWidth = 300;

    /// <summary>Places the simple screen's parts per <paramref name="o"/>.</summary>
    public static void Apply(Parts p, SimpleScreenOptions o)
    {
        // Toolbar: top or bottom row.
        Grid.SetRow(p.Toolbar, o.ToolbarAtBottom ? 2 : 0);
        // The gap goes on the side facing the body.
        p.Toolbar.Margin = o.ToolbarAtBottom ? new Thickness(0, 10, 0, 0) : new Thickness(0, 0, 0, 10);

        // Cart and products swap columns; the cart gets its share (or the standard width), the products the rest.
        int cartCol = o.CartAtEnd ? 2 : 0;
        Grid.SetColumn(p.Cart, cartCol);
        // Cart and products always occupy columns 0 and 2. Column 1 is never touched here.
        Grid.SetColumn(p.Products, 2 - cartCol);
        // CartShare is the cart's fraction of the two panes, turned into a star ratio against the
        // products' 1*. For example, 0.4 gives 0.667*, so the cart gets 0.4 of the width. This
        // only works for shares strictly between 0 and 1.
        GridLength cartWidth = o.CartShare is double share
            ? new GridLength(share / (1 - share), GridUnitType.Star)
            : new GridLength(StandardCartWidth);
        ColumnDefinition cartPane = p.Body.ColumnDefinitions[cartCol];
        ColumnDefinition productsPane = p.Body.ColumnDefinitions[2 - cartCol];
        cartPane.Width = cartWidth;
        cartPane.MinWidth = MinCartWidth;
        // This column may have been the cart's on an earlier call, so both its width and its
        // minimum are reset.
        productsPane.Width = new GridLength(1, GridUnitType.Star);
        productsPane.MinWidth = 0;

        Grid.SetRow(p.Search, o.SearchAtBottom ? 4 : 0);
        p.Search.Margin = o.SearchAtBottom ? new Thickness(0, 8, 0, 0) : new Thickness(0, 0, 0, 8);

        // Categories as a vertical strip next to the grid.
        if (o.CategoriesPlace is SimplePlaces.Start or SimplePlaces.End)
        {
            bool atStart = o.CategoriesPlace == SimplePlaces.Start;
            // Apply can run repeatedly, so every branch sets row, span, column, scrollbars and
            // margin to undo the other placement.
            Grid.SetRow(p.Categories, 2);
            Grid.SetRowSpan(p.Categories, 2);
            Grid.SetColumn(p.Categories, atStart ? 0 : 2);
            Grid.SetColumnSpan(p.Categories, 1);
            p.Categories.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            p.Categories.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            p.Categories.Margin = atStart ? new Thickness(0, 0, 8, 0) : new Thickness(8, 0, 0, 0);
            p.Categories.MinWidth = 120;
            p.Categories.MaxWidth = 220;
            p.CategoriesStack.Orientation = Orientation.Vertical;
            return;
        }

        // Categories as a full-width row above the catalog.
        Grid.SetRow(p.Categories, 1);
        Grid.SetRowSpan(p.Categories, 1);
        Grid.SetColumn(p.Categories, 0);
        Grid.SetColumnSpan(p.Categories, 3);
        p.Categories.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        p.Categories.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        p.Categories.Margin = new Thickness(0);
        // This clears the width limits left by the vertical strip, rather than setting new ones.
        p.Categories.ClearValue(FrameworkElement.MinWidthProperty);
        p.Categories.ClearValue(FrameworkElement.MaxWidthProperty);
        p.CategoriesStack.Orientation = Orientation.Horizontal;
    }

    /// <summary>The screen elements the arranger positions.</summary>
    public sealed record Parts(
        Grid Root,
        FrameworkElement Toolbar,
        Grid Body,
        FrameworkElement Cart,
        Grid Products,
        FrameworkElement Search,
        ScrollViewer Categories,
        StackPanel CategoriesStack);
}
