/*
 * Registers the two dashboard view models as transient, so each resolution of either type yields
 * its own new instance.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Dashboard;

namespace RetailPOS.Client.Wpf;

public static class DashboardModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<ModernDashboardViewModel>();
    }
}
