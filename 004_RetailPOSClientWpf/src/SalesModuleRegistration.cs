using Microsoft.Extensions.DependencyInjection;
#if SALES_SCREENS // issue 17 brings the layouts in
using RetailPOS.Client.Wpf.Layout;
#endif
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Sales, quotation, return and shift screens.
/// </summary>
public static class SalesModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
#if SALES_SCREENS // issue 17 brings these in
        services.AddTransient<SalesInvoiceViewModel>();
        // Built by a factory with exactly these three services; any change to the
        // SalesLayoutViewModel constructor must be mirrored here or resolution fails. It receives
        // the scope factory rather than a resolved service so it can create its own scopes.
        services.AddTransient<SalesLayoutViewModel>(sp =>
            new SalesLayoutViewModel(sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<RetailPOS.Client.Core.Services.UserSessionService>(),
                sp.GetRequiredService<RetailPOS.Client.Wpf.Services.PermissionContext>()));
        services.AddTransient<QuotationViewModel>();
        services.AddTransient<QuotationLayoutViewModel>();
        services.AddTransient<CloseShiftViewModel>();
#endif
        services.AddTransient<SalesReturnViewModel>();
#if SALES_SCREENS // issue 17 brings HoldOrdersViewModel in
        services.AddTransient<HoldOrdersViewModel>();
#endif
        services.AddTransient<ShiftHistoryViewModel>();
    }
}
