/*
 * Registers the supplier and purchase view models, drawn from two view-model namespaces plus the
 * layout namespace, as transient services.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.ViewModels.Purchase;
using RetailPOS.Client.Wpf.ViewModels.Suppliers;

namespace RetailPOS.Client.Wpf;

public static class PurchaseModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<SupplierListViewModel>();
        services.AddTransient<SupplierPaymentViewModel>();
        services.AddTransient<PurchaseInvoiceViewModel>();
        // This one comes from the Layout namespace rather than Purchase, and is likewise created
        // fresh on each resolve.
        services.AddTransient<PurchaseLayoutViewModel>();
        services.AddTransient<PurchaseReturnViewModel>();
        services.AddTransient<PurchaseOrderViewModel>();
        services.AddTransient<SupplierLedgerViewModel>();
    }
}
