using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Decides who counts as an "admin" for last-admin protection. Only two
/// roles qualify: "Super Admin" and "Manager".
/// </summary>
internal static class AdminGuard
{
    /// <summary>
    /// Exact, case-sensitive match on the role name; any other role is never treated as an admin.
    /// </summary>
    public static bool IsAdminRole(string roleName)
        => roleName is "Super Admin" or "Manager";

    /// <summary>
    /// Returns true when deactivating, changing the role of or resetting the password of
    /// <paramref name="userId"/> (currently holding <paramref name="roleName"/>)
    /// would leave no other active user in an admin role. A Super Admin needs another
    /// active Super Admin; a Manager needs another active Manager or Super Admin.
    /// </summary>
    public static async Task<bool> WouldLeaveNoAdminAsync(
        RetailPosDbContext db,
        int userId,
        string roleName,
        CancellationToken ct)
    {
        // A Super Admin is covered only by another active Super Admin; active Managers do not
        // count here.
        if (roleName == "Super Admin")
            return !await db.Users.AnyAsync(
                u => u.Id != userId && u.IsActive && u.Role.Name == "Super Admin", ct);

        // A Manager is covered by any other active Manager or Super Admin, so a Super Admin never
        // blocks on Managers.
        if (roleName == "Manager")
            return !await db.Users.AnyAsync(
                u => u.Id != userId && u.IsActive
                     && (u.Role.Name == "Manager" || u.Role.Name == "Super Admin"),
                ct);

        return false; // not an admin role, can't be the last admin
    }
}
