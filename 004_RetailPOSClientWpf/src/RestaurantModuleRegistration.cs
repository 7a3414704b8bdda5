using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Restaurant;

namespace RetailPOS.Client.Wpf;

public static class RestaurantModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
#if PHARMACY_SCREENS // issue 20 brings RestaurantFloorViewModel in
        services.AddTransient<RestaurantFloorViewModel>();
#endif
#if PHARMACY_SCREENS // issue 20 brings RestaurantOrderViewModel in
        services.AddTransient<RestaurantOrderViewModel>();
#endif
        services.AddTransient<RestaurantTableManagementViewModel>();
    }
}
