/*
 * Holds one basket line whose editable numbers are clamped in generated change hooks, while
 * LineTotal is worked out afresh through VatLineCalculator on every read. A clamp writes the
 * property again, so the hook re-runs with a valid value and raises the LineTotal notice from that
 * inner call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>One line of the basket: product, unit, quantity and pricing.</summary>
public partial class CartLineViewModel : ObservableObject
{
    /// <summary>
    /// Starts at 1, and any zero or negative quantity is pushed back to 1.
    /// </summary>
    [ObservableProperty] private decimal qty = 1m;
    [ObservableProperty] private decimal unitPrice;
    [ObservableProperty] private decimal discountPct;
    [ObservableProperty] private decimal taxPct;

    public int ProductId { get; init; }
    public int UnitId { get; init; }
    public int? ProductBatchId { get; init; }
    public string? BatchLabel { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public string UnitAbbreviation { get; init; } = string.Empty;
    public bool PricesIncludeVat { get; set; }

    /// <summary>
    /// Nothing is stored here, so every input hook must announce LineTotal for bound views to
    /// refresh.
    /// </summary>
    public decimal LineTotal =>
        VatLineCalculator.Compute(Qty, UnitPrice, DiscountPct, TaxPct, PricesIncludeVat).LineTotal;

    partial void OnQtyChanged(decimal value)
    {
        // Setting Qty to 0 assigns 1, which re-enters this hook and notifies there; returning
        // avoids a second notice.
        if (value <= 0m)
        {
            Qty = 1m;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }

    partial void OnUnitPriceChanged(decimal value)
    {
        if (value < 0m)
        {
            UnitPrice = 0m;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }

    partial void OnDiscountPctChanged(decimal value)
    {
        if (value < 0m)
        {
            DiscountPct = 0m;
            return;
        }
        // Discount stays within 0 to 100, so 120 becomes 100.
        if (value > 100m)
        {
            DiscountPct = 100m;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }

    partial void OnTaxPctChanged(decimal value)
    {
        if (value < 0m)
        {
            TaxPct = 0m;
            return;
        }
        if (value > 100m)
        {
            TaxPct = 100m;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }
}
