using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Production;

/// <summary>
/// One editable component row in a recipe's "Components" grid.
/// </summary>
public partial class BomLineRowViewModel : ObservableObject
{
    /// <summary>
    /// Null until a component product is chosen; quantity starts at 1 in whatever unit is picked.
    /// </summary>
    [ObservableProperty] private ProductListItemDto? component;
    [ObservableProperty] private decimal qtyRequired = 1m;
    [ObservableProperty] private UnitDto? unit;
}
