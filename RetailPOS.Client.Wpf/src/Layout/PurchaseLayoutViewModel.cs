using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// The Layout screen for <b>Purchase</b> — the Sales layout screen driven by the
/// <see cref="ScreenLayoutProfile.Purchase"/> profile, with the purchase wording.
/// </summary>
public sealed class PurchaseLayoutViewModel : SalesLayoutViewModel
{
    /// <summary>
    /// ActivatorUtilities picks this constructor. The profile is fixed here, so the container
    /// supplies only the first three arguments.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public PurchaseLayoutViewModel(IServiceScopeFactory scopes, UserSessionService session, PermissionContext permissions)
        : base(scopes, session, permissions, ScreenLayoutProfile.Purchase)
    {
    }
}
