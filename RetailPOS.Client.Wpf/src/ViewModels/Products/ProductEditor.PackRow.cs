using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

/// <summary>
/// Presentation model for one price-per-unit row on the Edit Item
/// screen. The row's "unit" is always an actual UNIT;
/// the per-unit prices are SHARED per unit (not per pack), so
/// every barcode of the same unit shows, edits, and saves the
/// same three prices:
/// Retail / Wholesale / Special.
///
/// Example:
/// Unit: Number Retail: 23 Wholesale: 21 Special: 19
/// Unit: Pack (12 Numbers) Retail: 276 Wholesale: 258 Special: 228
///
/// So the pack's prices are <i>NOT</i> derived by multiplying the
/// unit price.
///
/// The pack's identity is its UNIT + BARCODE. A unit may
/// have more than one barcode — each gets its own row (same
/// prices), so the cashier can scan either barcode.
/// </summary>
public partial class PackRowViewModel : ObservableObject
{
    /// <summary>True only for the system base unit. Its unit dropdown is
    /// restricted to the base unit and its factor is fixed at 1.</summary>
    public bool IsBase { get; init; }

    /// <summary>Non-base pack units are selected from the full unit catalog,
    /// so their factor can be edited when the selected catalog unit differs
    /// from the current one (for example a 10-unit pack in a company that
    /// already owns a 12-unit pack row for the same barcode).</summary>
    public bool CanEditFactor => !IsBase;

    /// <summary>The selected measurement unit for this row (base unit locked for the base row).</summary>
    [ObservableProperty]
    private UnitDto? unit;

    /// <summary>
    /// Conversion factor relative to the base unit. Defaults to 1
    /// (nothing typed yet); loading an existing pack or picking a
    /// non-base unit overrides it.
    /// </summary>
    [ObservableProperty]
    private decimal factor = 1m;

    /// <summary>Barcode for this row - BLANK for the base row and for
    /// every pack until you add one. Pack rows
    /// may omit the barcode, but a row of this unit without one
    /// resolves only through its parent system UNIT code.</summary>
    [ObservableProperty]
    private string? barcode;

    /// <summary>Retail price for this unit row (blank = not sold at this unit).</summary>
    [ObservableProperty]
    private decimal? retailPrice;

    /// <summary>Wholesale price for this unit row.</summary>
    [ObservableProperty]
    private decimal? wholesalePrice;

    /// <summary>Special/promotional price for this unit row.</summary>
    [ObservableProperty]
    private decimal? specialPrice;

    /// <summary>This unit row is the default when an item is sold.</summary>
    [ObservableProperty]
    private bool isDefaultSalesUnit;

    /// <summary>
    /// This unit row is the default for purchasing/receiving stock.
    /// Independent from default SALES unit, so a company can always
    /// sell by one packaging and purchase by another.
    /// </summary>
    [ObservableProperty]
    private bool isDefaultPurchaseUnit;

    /// <summary>
    /// When set, this row is a VARIABLE-WEIGHT pack: the scanner label
    /// encodes the quantity, so the label is split into
    /// BARCODE (the identity) + quantity and this row sells at the live
    /// total. Independent of <see cref="IsBase"/>.
    /// </summary>
    [ObservableProperty]
    private bool isVariablePack;

    /// <summary>
    /// Generated hook that runs after Unit stores a new, different value. In an object initializer,
    /// set IsBase before Unit, because members are assigned in written order and a base row whose
    /// Unit is set first still reads IsBase as false here. Any factor of 1 or below, including 0
    /// and fractions, counts as untouched and gets replaced. For example, a factor of 1 followed by
    /// Crate (24) becomes 24, but a later switch to Case (30) keeps 24. A unit whose rate is 1 or
    /// less, or a null unit, leaves the factor unchanged.
    /// </summary>
    partial void OnUnitChanged(UnitDto? value)
    {
        // Picking a NON-BASE unit as the row's unit defaults the
        // conversion FACTOR to that unit's own native "N base units per
        // 1 N" (from UNIT.CONVERSION_RATE, e.g. Crate=24, Case=30, Parcel=40)
        // — the starting point the cashier then adjusts to the real packaging.
        // ONLY while the factor is still the fresh 1 default: an operator who
        // already typed an exact factor keeps it (changing the unit alone
        // shouldn't clobber it).
        //
        // The BASE row is deliberately NOT defaulted: its factor is LOCKED to
        // 1 and kept in sync by the editor's base-unit sync / remap paths.
        if (!IsBase && value is not null && value.ConversionRate > 1m && Factor <= 1m)
        {
            // Assigning through the property rather than the field raises the Factor change
            // notification, so the bound factor cell refreshes.
            Factor = value.ConversionRate;
        }
    }
}
