using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Staff accounts and the roles they are assigned.
/// </summary>
public interface IUserManagementService
{
    /// <summary>
    /// Users listed without their photos; GetUserPhotoAsync fetches one photo at a time.
    /// </summary>
    Task<IReadOnlyList<UserListItemDto>> GetUsersAsync(CancellationToken ct = default);

    /// <summary>
    /// Roles that can be assigned to a user.
    /// </summary>
    Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates a user account and returns its new id.
    /// </summary>
    Task<int> CreateUserAsync(CreateUserDto dto, CancellationToken ct = default);

    /// <summary>
    /// Changes a user's details; the password is changed only through ResetPasswordAsync.
    /// </summary>
    Task UpdateUserAsync(int id, UpdateUserDto dto, CancellationToken ct = default);

    /// <summary>
    /// Sets a new password for the user.
    /// </summary>
    Task ResetPasswordAsync(int id, string newPassword, CancellationToken ct = default);

    /// <summary>Staff photo stored as a Base64 JPEG data URI, or null if
    /// this user has never had one set. Kept off <see cref="UserListItemDto"/> so the many
    /// other callers of <see cref="GetUsersAsync"/> never pay to load every photo.</summary>
    Task<string?> GetUserPhotoAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Stores the photo as a Base64 JPEG data URI, as GetUserPhotoAsync returns it; null clears the
    /// photo.
    /// </summary>
    Task SetUserPhotoAsync(int id, string? photoBase64, CancellationToken ct = default);

    /// <summary>
    /// Deactivates the user account.
    /// </summary>
    Task DeactivateUserAsync(int id, CancellationToken ct = default);
}
