using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

/// <summary>
/// A single row in a stock adjustment: a product, a quantity, an optional unit cost and an optional line reason.
/// </summary>
public partial class AdjustmentLineViewModel : ObservableObject
{
    /// <summary>
    /// required makes every line name its product when it is created. ProductName is for display
    /// only.
    /// </summary>
    public required int ProductId { get; init; }

    public string ProductName { get; init; } = string.Empty;

    [ObservableProperty]
    private decimal quantity = 1m;

    [ObservableProperty]
    private decimal unitCost;

    [ObservableProperty]
    private string? lineReason;
}
