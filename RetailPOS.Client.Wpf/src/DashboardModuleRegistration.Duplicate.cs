/*
 * Registers the two dashboard view models as transient services, so each resolve builds a new
 * instance.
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
