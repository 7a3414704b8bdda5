/*
 * Registers the purchase and supplier view models as transient entries in the composition root's
 * service collection, so each resolution returns a new instance.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Purchase;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Purchase module — registers View-Models in the main Client.Wpf composition root.
/// </summary>
public static class PurchaseModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<SupplierListViewModel>();
        // The fully qualified names are needed because these types live in namespaces that the
        // single using directive at the top does not import.
        services.AddTransient<RetailPOS.Client.Wpf.ViewModels.Suppliers.SupplierPaymentViewModel>();
        services.AddTransient<RetailPOS.Client.Wpf.ViewModels.Suppliers.PayablesViewModel>();
        services.AddTransient<PurchaseInvoiceViewModel>();
        services.AddTransient<RetailPOS.Client.Wpf.Layout.PurchaseLayoutViewModel>();
        services.AddTransient<PurchaseReturnViewModel>();
        services.AddTransient<PurchaseOrderViewModel>();
        services.AddTransient<SupplierLedgerViewModel>();
    }
}
