/*
 * Registers the product-catalog view models with the composition root's service collection;
 * nothing is built here, and the provider creates each one only when asked for it.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Products;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Catalog module (Products) — registers View-Models in the main Client.Wpf composition root.
/// </summary>
public static class CatalogModuleRegistration
{
    /// <summary>
    /// Each type is registered under itself, so callers resolve the concrete view model rather than
    /// an interface.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<CategoryListViewModel>();
        services.AddTransient<BrandListViewModel>();
        services.AddTransient<UnitListViewModel>();
        services.AddTransient<SalesSchemesViewModel>();
        services.AddTransient<TaxRateListViewModel>();
        services.AddTransient<ProductListViewModel>();
        services.AddTransient<ProductImportViewModel>();
        services.AddTransient<BarcodeStickerViewModel>();
    }
}
