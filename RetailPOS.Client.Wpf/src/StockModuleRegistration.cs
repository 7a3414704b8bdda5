/*
 * Registers six stock view models as transient services, so each resolution gets a new instance
 * with its own adjustment, count or transfer state.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Stock;

namespace RetailPOS.Client.Wpf;

public static class StockModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<StockAdjustmentViewModel>();
        services.AddTransient<StockCountViewModel>();
        services.AddTransient<LowStockViewModel>();
        services.AddTransient<StockTransferViewModel>();
        services.AddTransient<StockReportsViewModel>();
        services.AddTransient<BreakPackViewModel>();
    }
}
