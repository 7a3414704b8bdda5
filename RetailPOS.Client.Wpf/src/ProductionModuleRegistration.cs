/*
 * Registers the two production view models as transient, so each resolution builds a fresh
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Production;

namespace RetailPOS.Client.Wpf;

public static class ProductionModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<BillOfMaterialsViewModel>();
        services.AddTransient<ProductionOrdersViewModel>();
    }
}
