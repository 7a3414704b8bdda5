/*
 * Registers the product-catalog view models in the dependency-injection container as transient
 * services, so each resolution yields a new instance and no state is shared between screens.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Products;

namespace RetailPOS.Client.Wpf;

public static class CatalogModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<CategoryListViewModel>();
        services.AddTransient<BrandListViewModel>();
        services.AddTransient<UnitListViewModel>();
        services.AddTransient<TaxRateListViewModel>();
        services.AddTransient<ProductListViewModel>();
        services.AddTransient<BarcodeStickerViewModel>();
        services.AddTransient<ProductImportViewModel>();
    }
}
