using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>Screen Layout &gt; Purchase — the invoice layout adapted for receiving stock: suppliers,
/// cost instead of price, GRN instead of Delivery Note. Scope key: <c>Purchase</c>.</summary>
public sealed class PurchaseLayoutViewModel : SalesLayoutViewModel
{
    /// <summary>
    /// Marks the constructor the service container uses; the only difference from the sales editor
    /// is the Purchase profile passed to the base.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public PurchaseLayoutViewModel(IServiceScopeFactory scopes, UserSessionService session,
        PermissionContext permissions)
        : base(scopes, session, permissions, ScreenLayoutProfile.Purchase) { }
}
