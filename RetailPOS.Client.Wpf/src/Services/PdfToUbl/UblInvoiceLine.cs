/*
 * Holds one editable invoice line and computes its net, VAT and gross amounts from the current
 * values whenever they are read; changing quantity, unit price or VAT rate sends change
 * notifications for all three amounts so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// One cac:InvoiceLine with its description, quantity, unit price and VAT rate.
/// </summary>
public partial class UblInvoiceLine : ObservableObject
{
    [ObservableProperty] private string description = "";    // cbc:Name + cbc:Description
    [ObservableProperty] private decimal quantity = 1m;      // cbc:InvoicedQuantity
    [ObservableProperty] private decimal unitPrice;          // cbc:LineExtensionAmount / quantity
    [ObservableProperty] private decimal vatPercent = 15m;   // ClassifiedTaxCategory/Percent
    [ObservableProperty] private bool needsReview;

    /// <summary>
    /// Rounded to two places, halves away from zero, e.g. 3 × 0.125 = 0.375 becomes 0.38.
    /// </summary>
    public decimal NetAmount => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// VAT is taken from the already rounded net, e.g. 0.38 at 15% gives 0.057, which becomes 0.06.
    /// </summary>
    public decimal VatAmount => Math.Round(NetAmount * VatPercent / 100m, 2, MidpointRounding.AwayFromZero);
    public decimal LineTotal => NetAmount + VatAmount;

    partial void OnQuantityChanged(decimal value) => RaiseAmounts();
    partial void OnUnitPriceChanged(decimal value) => RaiseAmounts();
    partial void OnVatPercentChanged(decimal value) => RaiseAmounts();

    private void RaiseAmounts()
    {
        OnPropertyChanged(nameof(NetAmount));
        OnPropertyChanged(nameof(VatAmount));
        OnPropertyChanged(nameof(LineTotal));
    }
}
