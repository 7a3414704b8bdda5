/*
 * Holds one fuel load line's editable values and computes its rounded amount. Choosing a product
 * copies its tax rate and fills the purchase rate, possibly from an async lookup. Each change to
 * quantity, rate, discount or tax raises a notice for Amount, which has no field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

public partial class FuelLoadLineViewModel : ObservableObject
{
    [ObservableProperty]
    private FuelProductOptionDto? product;

    [ObservableProperty]
    private TankerCompartmentDto? compartment;

    [ObservableProperty]
    private decimal quantityLiters;

    [ObservableProperty]
    private decimal purchaseRate;

    [ObservableProperty]
    private decimal discountPct;

    [ObservableProperty]
    private decimal taxPct;

    /// <summary>
    /// For example, 100 litres at 2.50 with 10% discount and 5% tax gives 250 × 0.9 × 1.05 =
    /// 236.25.
    /// </summary>
    public decimal Amount => Math.Round(QuantityLiters * PurchaseRate * (1 - DiscountPct / 100m) * (1 + TaxPct / 100m), 2);
    public Func<int, Task<decimal?>>? LastRateLookup { get; set; }

    async partial void OnProductChanged(FuelProductOptionDto? value)
    {
        if (value is null) return;
        TaxPct = value.TaxPct;
        var last = LastRateLookup is null ? null : await LastRateLookup(value.Id);
        // Drops the lookup result if the product changed while awaiting, so a stale rate can't
        // overwrite the newer choice.
        if (!ReferenceEquals(Product, value)) return;
        // Looked-up rate wins; otherwise a typed-in rate stays, and cost price is used only when
        // the rate is zero.
        PurchaseRate = last ?? (PurchaseRate == 0 ? value.CostPrice : PurchaseRate);
    }

    partial void OnQuantityLitersChanged(decimal value) => OnPropertyChanged(nameof(Amount));
    partial void OnPurchaseRateChanged(decimal value) => OnPropertyChanged(nameof(Amount));
    partial void OnDiscountPctChanged(decimal value) => OnPropertyChanged(nameof(Amount));
    partial void OnTaxPctChanged(decimal value) => OnPropertyChanged(nameof(Amount));
}
