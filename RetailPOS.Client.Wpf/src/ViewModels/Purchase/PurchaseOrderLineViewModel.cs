/*
 * Holds one editable purchase-order grid row whose total follows its quantity and unit cost.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// One row in the Purchase Order items grid.
/// </summary>
public partial class PurchaseOrderLineViewModel : ObservableObject
{
    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal qty = 1m;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal unitCost;

    /// <summary>
    /// Qty and UnitCost both raise a change notice for this total; for example, 3 × 2.50 gives
    /// 7.50.
    /// </summary>
    public decimal LineTotal => Qty * UnitCost;
}
