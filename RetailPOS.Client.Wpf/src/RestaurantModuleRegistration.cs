/*
 * Registers three restaurant view models (floor, order and table management) as transient
 * services, each constructed anew whenever it is resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Restaurant;

namespace RetailPOS.Client.Wpf;

public static class RestaurantModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<RestaurantFloorViewModel>();
        services.AddTransient<RestaurantOrderViewModel>();
        services.AddTransient<RestaurantTableManagementViewModel>();
    }
}
