/*
 * Registers four distribution view models as transient services. Each resolution creates a new
 * instance, with constructor parameters supplied from the collection's other registrations.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Distribution;

namespace RetailPOS.Client.Wpf;

public static class DistributionModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<RouteManagementViewModel>();
        services.AddTransient<BookedOrdersApprovalViewModel>();
        services.AddTransient<DeliveryDispatchViewModel>();
        services.AddTransient<DistributionReportsViewModel>();
    }
}
