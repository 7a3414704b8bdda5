using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process adapter over the role permission service; the signed-in user's own rights are the
/// service's per-user permissions.
/// </summary>
public class DirectRolePermissionApiClient : IRolePermissionApiClient
{
    private readonly IRolePermissionService _service;

    public DirectRolePermissionApiClient(IRolePermissionService service) => _service = service;

    public async Task<List<PermissionRowDto>> GetPermissionsForRoleAsync(int roleId, CancellationToken ct = default)
        => (await _service.GetPermissionsForRoleAsync(roleId, ct)).ToList();

    public Task UpdatePermissionAsync(int roleId, PermissionModule module, UpdatePermissionDto dto, CancellationToken ct = default)
        => _service.UpdatePermissionAsync(roleId, module, dto, ct);

    public async Task<Dictionary<PermissionModule, PermissionFlagsDto>> GetMyPermissionsAsync(int userId, CancellationToken ct = default)
        => (await _service.GetPermissionsForUserAsync(userId, ct)).ToDictionary(kv => kv.Key, kv => kv.Value);
}
