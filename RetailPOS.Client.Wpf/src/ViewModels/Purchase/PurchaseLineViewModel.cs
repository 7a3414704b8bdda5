using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// A view-model for a single purchase order line. Exposes the product
/// identifier, user-editable quantity/cost/discount/tax fields, batch tracking
/// fields, and a computed <see cref="LineTotal"/> that reacts to any change in
/// quantity, cost, discount, or tax.
/// </summary>
public partial class PurchaseLineViewModel : ObservableObject
{
    /// <summary>Database identifier of the product (default unit).</summary>
    public int ProductId { get; init; }

    /// <summary>
    /// Unit the line is bought in; updated when a unit is selected.
    /// </summary>
    public int UnitId { get; set; }

    /// <summary>
    /// The product's purchase units. The unit abbreviation is carried on
    /// <see cref="UnitAbbreviation"/>.
    /// </summary>
    public ObservableCollection<ProductUnitOptionDto> UnitOptions { get; } = [];

    [ObservableProperty]
    private decimal qty = 1m;

    [ObservableProperty]
    private decimal unitCost;

    [ObservableProperty]
    private decimal discountPct;

    [ObservableProperty]
    private decimal taxPct;

    [ObservableProperty]
    private string batchNo = string.Empty;

    [ObservableProperty]
    private DateTime? expiryDate;

    /// <summary>Optional barcode for this batch (scanned in).</summary>
    [ObservableProperty]
    private string? gtin;

    /// <summary>Optional serial number for this batch.</summary>
    [ObservableProperty]
    private string? serialNumber;

    /// <summary>True when the product is batch tracked.</summary>
    public bool TracksBatches { get; init; }

    /// <summary>
    /// Display name for the product.
    /// </summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>
    /// Unit-of-measure abbreviation for the product.
    /// </summary>
    public string UnitAbbreviation { get; set; } = string.Empty;

    /// <summary>
    /// Line extension = qty * cost, net of discount, and including tax.
    /// </summary>
    public decimal LineTotal
    {
        get
        {
            // This formula must stay in step with PurchaseHeldDraftStore.ComputeTotal, which
            // recomputes held totals without this view-model; unlike that method, it does not
            // round.
            decimal total = Qty * UnitCost;
            decimal discounted = total - (total * (DiscountPct / 100m));
            return discounted + (discounted * (TaxPct / 100m));
        }
    }

    /// <summary>
    /// Recomputes <see cref="LineTotal"/> whenever any of the four inputs change.
    /// </summary>
    partial void OnQtyChanged(decimal value) => OnPropertyChanged(nameof(LineTotal));

    /// <summary>
    /// Setting UnitCost during a unit switch goes through this handler, so the total refreshes
    /// after re-basing too.
    /// </summary>
    partial void OnUnitCostChanged(decimal value) => OnPropertyChanged(nameof(LineTotal));

    partial void OnDiscountPctChanged(decimal value) => OnPropertyChanged(nameof(LineTotal));

    partial void OnTaxPctChanged(decimal value) => OnPropertyChanged(nameof(LineTotal));

    /// <summary>
    /// The unit currently selected for the line.
    /// </summary>
    [ObservableProperty]
    private ProductUnitOptionDto? selectedUnitOption;

    /// <summary>
    /// Switching a line's unit re-bases its unit cost by the conversion-rate
    /// ratio — the line holds ONE cost, so without this a saved Box price
    /// would persist as the per-Piece cost.
    /// </summary>
    partial void OnSelectedUnitOptionChanged(
        ProductUnitOptionDto? oldValue, ProductUnitOptionDto? newValue)
    {
        // A cleared selection keeps the current unit and cost rather than resetting them.
        if (newValue is null) return;
        UnitId = newValue.Id;
        UnitAbbreviation = newValue.Abbreviation;
        // UnitAbbreviation is a plain property, so the change must be raised by hand for bindings
        // to refresh.
        OnPropertyChanged(nameof(UnitAbbreviation));
        // Re-basing needs both rates non-zero to avoid dividing by zero; with no previous unit the
        // cost is kept as entered.
        if (oldValue is { ConversionRate: not 0m } from && newValue.ConversionRate != 0m)
            UnitCost = Math.Round(UnitCost / from.ConversionRate * newValue.ConversionRate, 2);
    }
}
