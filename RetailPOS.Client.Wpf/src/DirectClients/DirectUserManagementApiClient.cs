using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process adapter over the user management service. Approver checks sign the approver in
/// through the auth service (same password check and lockout as the login window) and then read
/// that user's rights for the module.
/// </summary>
public class DirectUserManagementApiClient : IUserManagementApiClient
{
    private readonly IUserManagementService _service;
    private readonly IAuthService _auth;
    private readonly IRolePermissionService _permissions;
    private readonly UserSessionService _session;

    public DirectUserManagementApiClient(IUserManagementService service, IAuthService auth,
        IRolePermissionService permissions, UserSessionService session)
    {
        _service = service;
        _auth = auth;
        _permissions = permissions;
        _session = session;
    }

    public async Task<List<UserListItemDto>> GetUsersAsync(CancellationToken ct = default)
        => (await _service.GetUsersAsync(ct)).ToList();

    public async Task<List<RoleDto>> GetRolesAsync(CancellationToken ct = default)
        => (await _service.GetRolesAsync(ct)).ToList();

    public Task<int> CreateUserAsync(CreateUserDto dto, CancellationToken ct = default)
        => _service.CreateUserAsync(dto, ct);

    public Task UpdateUserAsync(int id, UpdateUserDto dto, CancellationToken ct = default)
        => _service.UpdateUserAsync(id, dto, ct);

    public Task ResetPasswordAsync(int id, string newPassword, CancellationToken ct = default)
        => _service.ResetPasswordAsync(id, newPassword, ct);

    public Task<string?> GetUserPhotoAsync(int id, CancellationToken ct = default)
        => _service.GetUserPhotoAsync(id, ct);

    public Task SetUserPhotoAsync(int id, string? photoBase64, CancellationToken ct = default)
        => _service.SetUserPhotoAsync(id, photoBase64, ct);

    public Task DeactivateUserAsync(int id, CancellationToken ct = default)
        => _service.DeactivateUserAsync(id, ct);

    /// <summary>
    /// The approver's name when the login is right and the approver may approve (or has full
    /// access to) <paramref name="module"/>; null otherwise. The requesting user cannot approve
    /// their own action this way.
    /// </summary>
    public async Task<string?> VerifyApproverAsync(string username, string password, PermissionModule module,
        string action, int? requestedByUserId, CancellationToken ct = default)
    {
        var login = await _auth.LoginAsync(new LoginRequestDto(username, password, _session.TerminalId), ct);
        if (!login.Success || login.UserId is not { } approverId) return null;
        if (requestedByUserId == approverId) return null;
        if (login.IsVendorSuperAdmin) return login.FullName ?? username;

        var rights = await _permissions.GetPermissionsForUserAsync(approverId, ct);
        return rights.TryGetValue(module, out var p) && (p.FullAccess || p.CanApprove)
            ? login.FullName ?? username
            : null;
    }
}
