/*
 * Creates, edits and deactivates users, resets their passwords, and stores their photos through
 * the database context. The current-user accessor is used to decide which roles the caller may
 * hand out. Each change to an existing user first loads it through FindAsync, then checks its
 * rules and throws before saving, so a refused call writes nothing. Role changes go through
 * EnsureMayAssignAsync and RoleRank, and changes that could remove an administrator go through
 * AdminGuard. Photos are kept as settings rows keyed by the user id, not on the user itself.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Users and their roles for the User Management screen. A signed-in user may only give roles
/// below their own, and no change may leave the shop without an active administrator.
/// </summary>
public class UserManagementService : IUserManagementService
{
    /// <summary>
    /// Length is the only password rule CheckPassword applies.
    /// </summary>
    private const int MinPasswordLength = 6;
    /// <summary>
    /// A photo's setting key is this prefix followed by the user id, e.g. "UserPhoto.12".
    /// </summary>
    private const string PhotoKeyPrefix = "UserPhoto.";

    private readonly RetailPosDbContext _db;
    private readonly ICurrentUserAccessor _currentUser;

    public UserManagementService(RetailPosDbContext db, ICurrentUserAccessor currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Unlike the duplicate-name check in CreateUserAsync, this list keeps the context's query
    /// filters; a user with no role shows an empty role name.
    /// </summary>
    public async Task<IReadOnlyList<UserListItemDto>> GetUsersAsync(CancellationToken ct = default) =>
        await _db.Users.AsNoTracking()
            .OrderBy(u => u.Username)
            .Select(u => new UserListItemDto(u.Id, u.Username, u.FullName, u.Email,
                u.Role != null ? u.Role.Name : string.Empty, u.IsActive, u.LastLoginAt))
            .ToListAsync(ct);

    /// <summary>
    /// Only active roles are offered, ordered by SortOrder and then by name.
    /// </summary>
    public async Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default) =>
        await _db.Roles.AsNoTracking()
            .Where(r => r.IsActive)
            .OrderBy(r => r.SortOrder).ThenBy(r => r.Name)
            .Select(r => new RoleDto(r.Id, r.Name, r.Description, r.IsSystemRole))
            .ToListAsync(ct);

    public async Task<int> CreateUserAsync(CreateUserDto dto, CancellationToken ct = default)
    {
        // The name is trimmed before every check, so " x " and "x" count as the same username.
        var username = dto.Username.Trim();
        if (username.Length == 0) throw new InvalidOperationException("Username is required.");
        if (AuthService.IsVendorUsername(username) || AuthService.IsTechnicianUsername(username))
            throw new InvalidOperationException($"The username \"{username}\" is reserved.");
        CheckPassword(dto.Password);
        // IgnoreQueryFilters makes names hidden by the context's filters still count as taken.
        if (await _db.Users.IgnoreQueryFilters().AnyAsync(u => u.Username == username, ct))
            throw new InvalidOperationException($"The username \"{username}\" is already taken.");
        // Throws if the role doesn't exist, or if the caller may not give it.
        await EnsureMayAssignAsync(dto.RoleId, ct);

        var user = new User
        {
            Username = username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(dto.Password),
            FullName = dto.FullName.Trim(),
            Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim(),
            RoleId = dto.RoleId,
            IsActive = dto.IsActive,
        };
        _db.Users.Add(user);
        await _db.SaveChangesAsync(ct);
        // The id is assigned by the save above.
        return user.Id;
    }

    public async Task UpdateUserAsync(int id, UpdateUserDto dto, CancellationToken ct = default)
    {
        var user = await FindAsync(id, ct);
        // Rank is checked only when the role actually changes, so a user who keeps a role above
        // the caller's can still have other details edited.
        if (dto.RoleId != user.RoleId) await EnsureMayAssignAsync(dto.RoleId, ct);
        // Moving the last administrator to another role, or switching them off, is refused.
        if ((dto.RoleId != user.RoleId || !dto.IsActive) && user.IsActive
            && await AdminGuard.WouldLeaveNoAdminAsync(_db, id, user.Role?.Name, ct))
            throw new InvalidOperationException("This is the last active administrator - give another user an administrator role first.");

        // The administrator guard above runs only while the user is currently active.
        user.FullName = dto.FullName.Trim();
        user.Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim();
        user.RoleId = dto.RoleId;
        user.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
    }

    public async Task ResetPasswordAsync(int id, string newPassword, CancellationToken ct = default)
    {
        // The password is checked before the lookup, so a short password is refused even for an
        // unknown id.
        CheckPassword(newPassword);
        var user = await FindAsync(id, ct);
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        // A new password also lifts a lockout from failed sign-ins.
        user.FailedLoginAttempts = 0;
        user.LockoutEndUtc = null;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string?> GetUserPhotoAsync(int id, CancellationToken ct = default) =>
        await _db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == PhotoKeyPrefix + id)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);

    public async Task SetUserPhotoAsync(int id, string? photoBase64, CancellationToken ct = default)
    {
        // Used only to throw KeyNotFoundException for an unknown user; the result is discarded.
        await FindAsync(id, ct);
        var key = PhotoKeyPrefix + id;
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        // Empty or whitespace input removes the stored photo; with no stored row, it saves
        // nothing.
        if (string.IsNullOrWhiteSpace(photoBase64))
        {
            if (row is not null) _db.SystemSettings.Remove(row);
        }
        else if (row is null)
            _db.SystemSettings.Add(new SystemSetting { Key = key, Value = photoBase64 });
        else
            row.Value = photoBase64;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeactivateUserAsync(int id, CancellationToken ct = default)
    {
        var user = await FindAsync(id, ct);
        // This check follows the lookup, so an unknown id reports not found first.
        if (id == _currentUser.UserId)
            throw new InvalidOperationException("You can't deactivate the user you are signed in as.");
        // Here the guard runs whatever the user's current IsActive value.
        if (await AdminGuard.WouldLeaveNoAdminAsync(_db, id, user.Role?.Name, ct))
            throw new InvalidOperationException("This is the last active administrator - give another user an administrator role first.");
        user.IsActive = false;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Tracked and including Role, so callers can pass Role?.Name to AdminGuard and their edits are
    /// written by SaveChangesAsync.
    /// </summary>
    private async Task<User> FindAsync(int id, CancellationToken ct) =>
        await _db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == id, ct)
        ?? throw new KeyNotFoundException($"User {id} not found.");

    private static void CheckPassword(string password)
    {
        // Null or empty fails too; e.g. "abc12" (5 characters) is refused and "abc123" (6) is
        // accepted.
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
            throw new InvalidOperationException($"Password must be at least {MinPasswordLength} characters.");
    }

    private async Task EnsureMayAssignAsync(int roleId, CancellationToken ct)
    {
        // Any existing role id passes this check, whether the role is active or not; an id with no
        // role row is refused.
        if (!await _db.Roles.AnyAsync(r => r.Id == roleId, ct))
            throw new InvalidOperationException("Choose a role for this user.");
        var actor = await RoleRank.ResolveAsync(_db, _currentUser, ct);
        // A user may give their own role as well as any role below it; roles not yet arranged in
        // a tree are not ranked.
        if (actor.RoleId == roleId) return;
        // Without a built tree, any existing role may be given.
        var tree = await RoleRank.LoadTreeAsync(_db, ct);
        if (tree.IsBuilt && !RoleRank.MayManage(actor, tree, roleId))
            throw new InvalidOperationException("You can only give users a role below your own.");
    }
}
