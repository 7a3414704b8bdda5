using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// What the cashier may change on the simple screen.
/// </summary>
public sealed class SimpleScreenOptions
{
    public const int StandardColumns = 6, StandardRows = 5;
    public const int MinColumns = 2, MaxColumns = 10;
    public const int MinRows = 1, MaxRows = 10;
    public const double MinCartShare = 0.18, MaxCartShare = 0.60;

    /// <summary>How a tile is drawn.</summary>
    public string TileStyle { get; set; } = "Text";

    /// <summary>Draw the price on the tile.</summary>
    public bool ShowPrice { get; set; } = true;

    /// <summary>0 takes the standard number of columns.</summary>
    public int Columns { get; set; }

    /// <summary>0 takes the standard number of rows.</summary>
    public int Rows { get; set; }

    /// <summary>Leave empty to keep the automatic size.</summary>
    public double? NameFontSize { get; set; }

    /// <summary>Leave empty to keep the automatic size.</summary>
    public double? PriceFontSize { get; set; }

    /// <summary>Leave empty for the theme's own corners.</summary>
    public double? TileCornerRadius { get; set; }

    /// <summary>Leave empty for the usual spacing between tiles.</summary>
    public double? TileGap { get; set; }

    /// <summary>Tint each tile with its item group's colour, so the till can be read at a
    /// glance. Off keeps every tile the colour the theme gives it.</summary>
    public bool ColourByCategory { get; set; }

    /// <summary>The colour each item group is tinted with, by its name.</summary>
    public Dictionary<string, string> CategoryColors { get; set; }
        = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the item groups are listed: across the top, or down the start or
    /// end side of the tiles.</summary>
    public string CategoriesPlace { get; set; } = "Top";

    /// <summary>Larger tiles for touch use.</summary>
    public bool BigTouch { get; set; }

    /// <summary>The ticket panel after the tiles rather than before them.</summary>
    public bool CartAtEnd { get; set; }

    /// <summary>The command row at the foot of the screen.</summary>
    public bool ToolbarAtBottom { get; set; }

    /// <summary>The product search below the tiles rather than above them.</summary>
    public bool SearchAtBottom { get; set; }

    /// <summary>The share of the width the ticket panel takes. Empty keeps the default.</summary>
    public double? CartShare { get; set; }

    /// <summary>
    /// Zero or below takes the standard count; e.g. 6 × 5 gives a page of 30 tiles.
    /// </summary>
    [JsonIgnore] public int EffectiveColumns => Columns > 0 ? Columns : StandardColumns;
    [JsonIgnore] public int EffectiveRows => Rows > 0 ? Rows : StandardRows;
    [JsonIgnore] public int PageSize => EffectiveColumns * EffectiveRows;

    /// <summary>
    /// Every option has to be checked here, or a changed value of it reads as standard.
    /// </summary>
    [JsonIgnore] public bool IsStandard =>
        TileStyle == "Text"
        && Columns == 0 && Rows == 0
        && NameFontSize is null && PriceFontSize is null && ShowPrice
        && TileCornerRadius is null && TileGap is null
        && !ColourByCategory && CategoryColors.Count == 0
        && !BigTouch && !CartAtEnd && !ToolbarAtBottom
        && CategoriesPlace == "Top"
        && !SearchAtBottom
        && CartShare is null;

    public void Normalize()
    {
        // Unknown values go back to the defaults.
        if (!SimpleTileStyles.All.Contains(TileStyle)) TileStyle = "Text";
        if (!SimplePlaces.All.Contains(CategoriesPlace)) CategoriesPlace = "Top";

        // Zero or below means standard; anything else is clamped, e.g. 1 column becomes 2 and 15
        // becomes 10.
        Columns = Columns <= 0 ? 0 : System.Math.Clamp(Columns, MinColumns, MaxColumns);
        Rows = Rows <= 0 ? 0 : System.Math.Clamp(Rows, MinRows, MaxRows);

        // E.g. 0.9 becomes 0.60; empty stays empty.
        if (CartShare is { } share) CartShare = System.Math.Clamp(share, MinCartShare, MaxCartShare);

        // Keep only colours that can be read, under trimmed group names.
        var colours = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        // A null dictionary is read as empty.
        foreach (var (name, value) in CategoryColors ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrWhiteSpace(name)
                && LayoutColors.TryNormalize(value, out var colour) && colour is not null)
            {
                // Names differing only by case or surrounding spaces collapse into one entry, and
                // the last one read wins.
                colours[name.Trim()] = colour;
            }
        }

        // The rebuilt dictionary is always case-insensitive, whatever comparer the one it replaces
        // had.
        CategoryColors = colours;
    }
}
