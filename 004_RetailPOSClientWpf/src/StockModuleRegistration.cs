using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Stock;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Stock screens; StockAdjustmentViewModel must resolve as the type StockAdjustmentView checks its
/// DataContext against.
/// </summary>
public static class StockModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
#if SALES_SCREENS // issue 17 brings StockAdjustmentViewModel in
        services.AddTransient<StockAdjustmentViewModel>();
#endif
#if SALES_SCREENS // issue 17 brings StockCountViewModel in
        services.AddTransient<StockCountViewModel>();
#endif
        services.AddTransient<LowStockViewModel>();
        services.AddTransient<StockTransferViewModel>();
        services.AddTransient<StockReportsViewModel>();
    }
}
