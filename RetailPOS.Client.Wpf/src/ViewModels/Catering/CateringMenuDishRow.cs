using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>
/// One row of the catering menu-package picker — a catering dish plus whether it
/// is an extra and its per-head price.
/// </summary>
public partial class CateringMenuDishRow : ObservableObject
{
    [ObservableProperty] private bool _isExtra;
    [ObservableProperty] private decimal _pricePerHead;

    public CateringMenuDishRow(CateringDishDto dish, bool isExtra, decimal pricePerHead)
    {
        Dish = dish;
        // Fields are set directly, so construction raises no PropertyChanged; only later edits
        // through the generated setters notify.
        _isExtra = isExtra;
        _pricePerHead = pricePerHead;
    }

    /// <summary>
    /// Dish is fixed, so Name and Category never notify.
    /// </summary>
    public CateringDishDto Dish { get; }
    public string Name => Dish.Name;
    public string Category => Dish.Category;
}
