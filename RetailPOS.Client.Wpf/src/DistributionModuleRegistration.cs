/*
 * Registers the distribution view models as transient, so every resolution returns a new instance
 * and no state is shared between separately opened pages.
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
