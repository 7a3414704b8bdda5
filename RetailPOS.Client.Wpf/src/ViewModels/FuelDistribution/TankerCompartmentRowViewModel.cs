/*
 * Holds one tanker compartment's number, capacity and optional fuel product as observable
 * properties for data binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

public partial class TankerCompartmentRowViewModel : ObservableObject
{
    /// <summary>
    /// Init-only, so it is fixed once the row is created, and it may be null.
    /// </summary>
    public int? Id { get; init; }

    /// <summary>
    /// The toolkit generates a CompartmentNo property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private  int compartmentNo;
    [ObservableProperty] private decimal capacityLiters;
    /// <summary>
    /// Nullable, so a row may have no product set.
    /// </summary>
    [ObservableProperty] private FuelProductOptionDto? onlyProduct;
}
