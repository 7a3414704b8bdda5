/*
 * Registers sales view models as transient services. All except the sales layout view model are
 * built directly from their constructors.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf;

public static class SalesModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<SalesInvoiceViewModel>();
        // This factory runs on every resolve. GetRequiredService throws if any of the three
        // services is unregistered, and the arguments must match the constructor's signature.
        services.AddTransient<SalesLayoutViewModel>(sp =>
            new SalesLayoutViewModel(sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<RetailPOS.Client.Core.Services.UserSessionService>(),
                sp.GetRequiredService<RetailPOS.Client.Wpf.Services.PermissionContext>()));
        services.AddTransient<QuotationViewModel>();
        services.AddTransient<QuotationLayoutViewModel>();
        services.AddTransient<CloseShiftViewModel>();
        services.AddTransient<SalesReturnViewModel>();
        services.AddTransient<HoldOrdersViewModel>();
        services.AddTransient<ShiftHistoryViewModel>();
    }
}
