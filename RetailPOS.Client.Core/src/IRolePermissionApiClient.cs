/*
 * Reads and updates the per-module permission flags for a role, and fetches a given user's flags
 * as a dictionary keyed by module.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Core.ApiClient;

public interface IRolePermissionApiClient
{
    Task<List<PermissionRowDto>> GetPermissionsForRoleAsync(int roleId, CancellationToken ct = default);
    /// <summary>
    /// Each call updates a single module for one role.
    /// </summary>
    Task UpdatePermissionAsync(int roleId, PermissionModule module, UpdatePermissionDto dto, CancellationToken ct = default);
    Task<Dictionary<PermissionModule, PermissionFlagsDto>> GetMyPermissionsAsync(int userId, CancellationToken ct = default);
}
