using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// The Layout screen for the <b>Quotation</b> page. Its sidebar uses a trimmed catalogue
/// (no hold/recall, no today figures, no card/UPI/wallet payments, no WhatsApp/SMS send and
/// no delivery note) — see <see cref="ScreenLayoutProfile.Quotation"/>.
/// </summary>
public sealed class QuotationLayoutViewModel : SalesLayoutViewModel
{
    /// <summary>
    /// ActivatorUtilities picks this constructor. Passing the Quotation profile here is what trims
    /// the sidebar catalogue and swaps in the quotation wording.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public QuotationLayoutViewModel(IServiceScopeFactory scopes, UserSessionService session, PermissionContext permissions)
        : base(scopes, session, permissions, ScreenLayoutProfile.Quotation)
    {
    }
}
