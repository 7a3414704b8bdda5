/*
 * User administration calls: list users and roles, create a user and get back an int id, update a
 * user, and reset a password. A user's photo is read and set as a base64 string, and users can be
 * deactivated. A second user's login can be checked for an approval.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Core.ApiClient;

public interface IUserManagementApiClient
{
    Task<List<UserListItemDto>> GetUsersAsync(CancellationToken ct = default);
    Task<List<RoleDto>> GetRolesAsync(CancellationToken ct = default);
    Task<int> CreateUserAsync(CreateUserDto dto, CancellationToken ct = default);
    Task UpdateUserAsync(int id, UpdateUserDto dto, CancellationToken ct = default);
    Task ResetPasswordAsync(int id, string newPassword, CancellationToken ct = default);
    Task<string?> GetUserPhotoAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The photo parameter is nullable, and GetUserPhotoAsync also returns string?, so callers must
    /// handle a missing photo in both directions.
    /// </summary>
    Task SetUserPhotoAsync(int id, string? photoBase64, CancellationToken ct = default);
    Task DeactivateUserAsync(int id, CancellationToken ct = default);
    /// <summary>Checks another user's login for an action that needs approval; returns the approver's name, or null when refused.</summary>
    Task<string?> VerifyApproverAsync(string username, string password, PermissionModule module, string action, int? requestedByUserId, CancellationToken ct = default);
}
