using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Customers;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Customers module (Master Data) — registers View-Models in the main Client.Wpf
/// composition root.
/// </summary>
public static class CustomerModuleRegistration
{
    /// <summary>
    /// These are resolved by concrete type, and each constructor dependency must also be registered
    /// or resolving throws.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<CustomerListViewModel>();
        services.AddTransient<CustomerLedgerViewModel>();
        services.AddTransient<ReceivablesViewModel>();
        services.AddTransient<CustomerPaymentViewModel>();
    }
}
