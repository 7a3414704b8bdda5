/*
 * Registers the bill-of-materials and production-order view models as transient services, created
 * new on each resolution.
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
