/*
 * Checks one user's right to one action in one module, either as a bool answer or as an Ensure
 * call returning nothing.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

public interface IPermissionService
{
    Task<bool> HasPermissionAsync(int userId, PermissionModule module, PermissionAction action, CancellationToken ct = default);
    Task EnsurePermissionAsync(int userId, PermissionModule module, PermissionAction action, CancellationToken ct = default);
}
