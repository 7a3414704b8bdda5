/*
 * Wraps one catering product with an editable quantity and notes, and derives a line cost that
 * re-notifies whenever the quantity changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>
/// One ingredient line of a catering product, for the recipe matrix.
/// </summary>
public partial class CateringIngredientRow : ObservableObject
{
    public CateringIngredientRow(CateringProductOptionDto product, decimal quantity, string? notes)
    {
        Product = product;
        // Assigns the backing fields directly, so construction raises no change notifications.
        this.quantity = quantity;
        this.notes = notes;
    }

    public CateringProductOptionDto Product { get; }

    public string Name => Product.Name;
    public string UnitName => Product.UnitName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Cost))]
    private decimal quantity;

    [ObservableProperty]
    private string? notes;

    /// <summary>
    /// Rounds to two decimals, e.g. quantity 1.5 at cost 2.333 gives 3.4995, shown as 3.50.
    /// </summary>
    public decimal Cost => System.Math.Round(Quantity * Product.CostPrice, 2);
}
