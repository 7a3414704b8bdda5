using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// A service line on a visit, with its quantity, <see cref="UnitPrice"/> and
/// discount percentage.
/// </summary>
public partial class ClinicVisitLineRowViewModel : ObservableObject
{
    public ClinicVisitLineRowViewModel(ClinicServiceDto service, decimal price)
    {
        Service = service;
        // The caller's price, which may differ from Service.Price. Setting the field raises no
        // change notification.
        unitPrice = price;
    }

    public ClinicServiceDto Service { get; }
    public string Name => Service.Name;

    /// <summary>
    /// Starts at one unit.
    /// </summary>
    [ObservableProperty] private decimal quantity = 1m;
    [ObservableProperty] private decimal unitPrice;
    [ObservableProperty] private decimal discountPct;
}
