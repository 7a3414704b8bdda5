/*
 * Contract for reading and changing per-module permission flags, by role when editing and by user
 * when checking access.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

public interface IRolePermissionService
{
    Task<IReadOnlyList<PermissionRowDto>> GetPermissionsForRoleAsync(int roleId, CancellationToken ct = default);

    Task UpdatePermissionAsync(int roleId, PermissionModule module, UpdatePermissionDto dto, CancellationToken ct = default);

    /// <summary>
    /// Keyed by module, so each module appears at most once for a user.
    /// </summary>
    Task<IReadOnlyDictionary<PermissionModule, PermissionFlagsDto>> GetPermissionsForUserAsync(int userId, CancellationToken ct = default);
}
