/*
 * Declares two checks of a user's rights for a module and action pair: one answers with a bool,
 * the other returns no result.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

// The role→permission map.
public interface IPermissionService
{
    Task<bool> HasPermissionAsync(int userId, PermissionModule module, PermissionAction action, CancellationToken ct = default);
    Task EnsurePermissionAsync(int userId, PermissionModule module, PermissionAction action, CancellationToken ct = default);
}
