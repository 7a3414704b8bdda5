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
#if FUEL_SCREENS // issue 19 brings FuelReconciliationViewModel in
        services.AddTransient<FuelReconciliationViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings FuelDashboardViewModel in
        services.AddTransient<FuelDashboardViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings FuelPeriodStatementViewModel in
        services.AddTransient<FuelPeriodStatementViewModel>();
#endif
    }
}
