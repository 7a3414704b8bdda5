using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Accounting;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Accounting module - the screens the shell opens, each a fresh view model per resolve.
/// </summary>
public static class AccountingModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<ChartOfAccountsViewModel>();
        services.AddTransient<GeneralJournalViewModel>();
        services.AddTransient<LedgerViewModel>();
        services.AddTransient<ManualJournalEntryViewModel>();
        services.AddTransient<MoneyTransferViewModel>();
        services.AddTransient<PeriodClosingManagementViewModel>();
    }
}
