/*
 * Holds one returnable invoice line for a purchase return: its fixed purchase details, plus an
 * editable return quantity and reason whose amount is kept in step. Setting the quantity keeps it
 * between zero and what remains returnable.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseReturnLineViewModel : ObservableObject
{
    public int PurchaseInvoiceLineId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string UnitAbbreviation { get; init; } = string.Empty;
    public decimal PurchasedQty { get; init; }
    public decimal AlreadyReturnedQty { get; init; }
    public string? BatchNo { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public string BatchDisplay => BatchNo is null ? ""
        : ExpiryDate.HasValue ? $"{BatchNo} (exp. {ExpiryDate:d})" : BatchNo;

    /// <summary>
    /// Can be negative if more was returned than purchased; the quantity clamp treats that as 0.
    /// Example: purchased 10, returned 4 gives 6.
    /// </summary>
    public decimal MaxReturnable => PurchasedQty - AlreadyReturnedQty;
    public decimal Rate { get; init; }

    [ObservableProperty] private decimal _returnQty;
    [ObservableProperty] private string _reason = "Damaged Items";

    /// <summary>
    /// Has no change notification of its own; OnReturnQtyChanged raises it.
    /// </summary>
    public decimal Amount => ReturnQty * Rate;

    // ObservableProperty's source generator partial "OnChanged" hook - clamps the quantity
    // and invalidates Amount when qty changes.
    partial void OnReturnQtyChanged(decimal value)
    {
        // Assigning ReturnQty here re-enters this hook with the clamped value, which then passes
        // both checks and raises Amount.
        if (value < 0) { ReturnQty = 0; return; }
        // Example: MaxReturnable 6 and an entry of 9 gives 6.
        if (value > Math.Max(0, MaxReturnable)) { ReturnQty = Math.Max(0, MaxReturnable); return; }
        OnPropertyChanged(nameof(Amount));
    }
}
