using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

/// <summary>
/// One adjustment line. The product name is fixed at creation time;
/// quantity, cost and line reason are editable in the grid.
/// </summary>
public partial class AdjustmentLineViewModel : ObservableObject
{
    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    /// <summary>
    /// A new line starts at one unit with zero cost until edited.
    /// </summary>
    [ObservableProperty] private decimal quantity = 1m;
    [ObservableProperty] private decimal unitCost;
    [ObservableProperty] private string? lineReason;
}
