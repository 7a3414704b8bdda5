/*
 * Registers the single expense-list view model as a transient service, created anew on every
 * resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Expenses;

namespace RetailPOS.Client.Wpf;

public static class ExpenseModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<ExpenseListViewModel>();
    }
}
