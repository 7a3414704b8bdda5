/*
 * Holds one row pairing a dip reading with a volume in liters as observable properties a view can
 * bind to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class DipChartRowViewModel : ObservableObject
{
    [ObservableProperty] private decimal dipMm;
    [ObservableProperty] private decimal volumeLiters;

    public DipChartRowViewModel(decimal dipMm, decimal volumeLiters)
    {
        // The constructor writes the backing fields directly, so no change notifications fire
        // while the row is built.
        this.dipMm = dipMm;
        this.volumeLiters = volumeLiters;
    }
}
