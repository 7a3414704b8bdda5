using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Fuel-distribution module (Supplier tankers, trips, deliveries, reconciliation,
/// dashboard) — registers View-Models in the main Client.Wpf composition root.
/// </summary>
public static class FuelDistributionModuleRegistration
{
    /// <summary>
    /// Adding a screen here needs only its view-model type, and each open starts from a freshly
    /// constructed instance.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<TankerManagementViewModel>();
        services.AddTransient<LoadTankerViewModel>();
        services.AddTransient<FuelTripsViewModel>();
        services.AddTransient<FuelDeliveryViewModel>();
        services.AddTransient<FuelReconciliationViewModel>();
        services.AddTransient<FuelDashboardViewModel>();
        services.AddTransient<FuelPeriodStatementViewModel>();
    }
}
