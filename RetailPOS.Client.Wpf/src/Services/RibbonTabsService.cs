using RetailPOS.Client.Wpf.ViewModels.Shell;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>One area's worth of navigation, pre-resolved for the display.</summary>
public sealed class NavTile
{
    public required NavItem Item { get; init; }
    public required string Title { get; init; }
    public required string Glyph { get; init; }
    /// <summary>Icon badge color (hex), inherited from its area.</summary>
    public required string Accent { get; init; }
}

/// <summary>A titled cluster of tiles on the module (home) strip.</summary>
public sealed class NavTileGroup
{
    public required string Title { get; init; }
    public required IReadOnlyList<NavTile> Tiles { get; init; }
}

/// <summary>
/// Quick access for the shell's navigation strips. The shell publishes its leaf
/// destinations whenever the permission-filtered kit rebuilds; the strip renders
/// them as tiles. Tiles are pre-filtered to the user's access.
/// </summary>
public class QuickAccessService
{
    /// <summary>Quick tiles, in display order.</summary>
    private static readonly string[] QuickKeys =
    {
        "FuelShiftWorkflow",
        "SalesInvoice", "RestaurantFloor", "SalesReturn", "HoldOrders",
        "PurchaseInvoice", "ProductList", "CustomerList",
        "RecordCustomerPayment", "RecordSupplierPayment", "Suppliers", "Expenses",
        "StockAdjustment", "BarcodeStickerPrinting", "SalesHistory",
        "CloseShift", "ReportsDashboard", "GeneralSettings"
    };

    /// <summary>
    /// Caps the strip to the first 12 keys of QuickKeys that the user can reach; later keys show
    /// only when earlier ones are filtered out.
    /// </summary>
    private const int MaxQuickTiles = 12;

    /// <summary>Asks the shell to navigate to a tile's destination.</summary>
    public Action<NavItem>? Open { get; set; }

    public IReadOnlyList<NavTile> QuickTiles { get; private set; } = Array.Empty<NavTile>();
    public IReadOnlyList<NavTile> AllTiles { get; private set; } = Array.Empty<NavTile>();

    public event EventHandler? Changed;

    /// <summary>
    /// Rebuilds the feed from the shell's permission-filtered top-level tree.
    /// Feature modules (Fuel, Pharmacy, …) flatten into individual tiles — that is
    /// the entire point of a shortcut home; burying them behind one area tile would
    /// defeat the feature.
    /// </summary>
    public void Publish(IEnumerable<NavItem> topLevel)
    {
        var all = new List<NavTile>();
        foreach (var top in topLevel)
        {
            // Area nodes with children contribute only their leaves, each tagged with the
            // top-level key so it takes that area's accent.
            if (top.Children is { Count: > 0 })
                foreach (var leaf in Flatten(top.Children))
                    all.Add(NavGlyphs.TileFor(leaf, top.Key));
            else if (top.ViewModelFactory is not null && top.Key != "Dashboard")
                // A childless leaf at the top level (shouldn't happen, but is possible
                // for a module host with no children). Dashboard lives in the sidebar
                // preamble, not here.
                all.Add(NavGlyphs.TileFor(top, top.Key));
        }

        AllTiles = all;
        // A key reachable from two areas keeps its first tile, following the order of the
        // top-level tree.
        _byKey = all.GroupBy(t => t.Item.Key).ToDictionary(g => g.Key, g => g.First());
        // Order comes from QuickKeys, not from the tree, and keys the user can't reach are simply
        // skipped.
        QuickTiles = QuickKeys.Where(_byKey.ContainsKey).Select(k => _byKey[k]).Take(MaxQuickTiles).ToList();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens the tile for a nav key if it's part of the feed.</summary>
    public bool OpenByKey(string key)
    {
        // Returns false when no shell handler is attached, even if the key is known.
        if (!_byKey.TryGetValue(key, out var tile) || Open is null) return false;
        Open(tile.Item);
        return true;
    }

    /// <summary>True if the destination resolves to a tile the user can reach.</summary>
    public bool Has(string key) => _byKey.ContainsKey(key);

    /// <summary>Leaf destinations under a navigation node.</summary>
    public static IEnumerable<NavItem> Flatten(IEnumerable<NavItem> items)
    {
        foreach (var item in items)
        {
            // Group nodes recurse; a leaf is yielded only if it can build a view model, so
            // placeholder nodes are dropped.
            if (item.Children is { Count: > 0 })
            {
                foreach (var child in Flatten(item.Children))
                    yield return child;
            }
            else if (item.ViewModelFactory is not null)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Starts empty, so Has and OpenByKey return false before the first Publish.
    /// </summary>
    private Dictionary<string, NavTile> _byKey = new();
}
