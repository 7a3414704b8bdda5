/*
 * Adds four customer view models to the service collection as transient registrations, so every
 * request builds a new object.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Customers;

namespace RetailPOS.Client.Wpf;

public static class CustomerModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<CustomerListViewModel>();
        services.AddTransient<CustomerLedgerViewModel>();
        services.AddTransient<ReceivablesViewModel>();
        services.AddTransient<CustomerPaymentViewModel>();
    }
}
