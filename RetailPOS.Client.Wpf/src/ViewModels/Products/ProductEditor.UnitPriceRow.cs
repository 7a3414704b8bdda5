using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

/// <summary>
/// READ-ONLY snapshot of one price-tier (retail/wholesale/special)
/// for the picked barcode's unit. The edit screen renders these as
/// a read-only strip above the pack rows; there is intentionally
/// NO Add button or editable per-unit price entry any more — the three
/// prices are edited on the PACK ROW itself (editable when set,
/// empty when the unit doesn't carry one). The cells only appear
/// after the barcode resolves.
/// </summary>
public partial class UnitPriceRowViewModel : ObservableObject
{
    /// <summary>Display name, e.g. "Case" or "Pack".</summary>
    public string Unit { get; init; } = string.Empty;

    /// <summary>Internal unit id for this barcode. The price grid always
    /// shows the BASE-unit rate for it, and renders NO cell (not even for
    /// the base unit itself) when that base rate is unset — base rates are
    /// the pricing-sheet SHARED inputs, never per-pack derivations.</summary>
    public int UnitId { get; init; }

    /// <summary>Base units per one <see cref="Unit"/>. Used to display the
    /// BASE-unit rate for this unit's own tiers.</summary>
    public decimal ConversionRate { get; init; }

    /// <summary>Stored BASE-unit price, shown as this unit's tier (one
    /// 11.5/unit × Case rate 24 = 276 Case). <see cref="FixedPrice"/> recorded on the
    /// pack overrides it when the operator chose to hold the pack
    /// price steady.</summary>
    public decimal ConvertedPrice { get; init; }

    /// <summary>Fixed per-pack price for this unit's tier, loaded
    /// from PRICING_SHEET_LINES.FIXED_PRICE. Null for the BASE row and packs priced by
    /// conversion. Survives the PackRowViewModel handoff so an edit on the Edit Item
    /// screen round-trips the hold instead of collapsing it to
    /// <see cref="ConvertedPrice"/>.</summary>
    [ObservableProperty]
    private decimal? fixedPrice;
}
