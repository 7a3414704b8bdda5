using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The fuel-station screens' manager approval: a user who may approve fuel-station actions
/// confirms with Yes/No, anyone else must have a manager sign in (see <see cref="ApproverPrompt"/>).
/// </summary>
public class ManagerApprovalPrompt : IManagerApprovalPrompt
{
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly IUserManagementApiClient _users;
    private readonly LocalizationService _loc;

    public ManagerApprovalPrompt(PermissionContext permissions, UserSessionService session,
        IUserManagementApiClient users, LocalizationService loc)
    {
        _permissions = permissions;
        _session = session;
        _users = users;
        _loc = loc;
    }

    public async Task<bool> ApproveAsync(string action) =>
        await ApproverPrompt.ApproveAsync(action, PermissionModule.FuelStation, _permissions, _session, _users, _loc) is not null;
}
