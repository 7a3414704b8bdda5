/*
 * Registers seven fuel-distribution view models as transient services. Each resolution builds a
 * new instance. Their constructor dependencies must be registered in the same collection before
 * the provider is built, or resolving fails.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

namespace RetailPOS.Client.Wpf;

public static class FuelDistributionModuleRegistration
{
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
