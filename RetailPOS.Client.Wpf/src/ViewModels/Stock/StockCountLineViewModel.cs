using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

/// <summary>
/// One product row on a stock count sheet: the system quantity, the counted quantity and
/// the difference between them.
/// </summary>
public partial class StockCountLineViewModel : ObservableObject
{
    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public decimal SystemQty { get; init; }

    [ObservableProperty] private decimal countedQty;

    /// <summary>
    /// A positive variance means more was counted than the system holds. Example: counted 8 and
    /// system 10 gives −2.
    /// </summary>
    public decimal Variance => CountedQty - SystemQty;

    /// <summary>
    /// Variance is computed, so it has to be announced whenever the counted quantity changes, or
    /// the grid keeps showing the old value.
    /// </summary>
    partial void OnCountedQtyChanged(decimal value) => OnPropertyChanged(nameof(Variance));
}
