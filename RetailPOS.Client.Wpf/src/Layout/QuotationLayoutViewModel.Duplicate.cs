using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>Screen Layout &gt; Quotation — same layout editor, a different store (<c>Quotation</c>).</summary>
public sealed class QuotationLayoutViewModel : SalesLayoutViewModel
{
    /// <summary>
    /// Marks the constructor the service container uses; passing the Quotation profile is what
    /// makes the base editor hide counter items and relabel Pay.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public QuotationLayoutViewModel(IServiceScopeFactory scopes, UserSessionService session,
        PermissionContext permissions)
        : base(scopes, session, permissions, ScreenLayoutProfile.Quotation) { }
}
