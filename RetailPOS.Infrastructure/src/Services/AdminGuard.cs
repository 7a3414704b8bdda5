/*
 * Decides which roles count as administrative and whether a user is the last active administrator.
 * AdminRoleIdsAsync loads the role tree and the roles with add, edit or full access on the Users
 * module, then WouldLeaveNoAdminAsync checks that set against the other active users.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

internal static class AdminGuard
{
    public static bool IsAdminRole(string? roleName) =>
        roleName is "Super Admin" or "Manager";

    public static async Task<HashSet<int>> AdminRoleIdsAsync(RetailPosDbContext db, CancellationToken ct)
    {
        var tree = await RoleRank.LoadTreeAsync(db, ct);
        var managesUsers = (await db.Permissions.AsNoTracking()
            .Where(p => p.Module == RetailPOS.Domain.Enums.PermissionModule.Users
                        && (p.FullAccess || p.CanAdd || p.CanEdit))
            .Select(p => p.RoleId)
            .ToListAsync(ct)).ToHashSet();

        // A role qualifies by name, or by being a root of the tree that is not a cashier role and
        // can manage users.
        return tree.Nodes
            .Where(n => IsAdminRole(n.Name) || (tree.ParentOf(n.Id) is null
                        && !RoleRules.IsCashier(n.Name) && managesUsers.Contains(n.Id)))
            .Select(n => n.Id)
            .ToHashSet();
    }

    public static async Task<bool> WouldLeaveNoAdminAsync(
        RetailPosDbContext db, int userId, string? roleName, CancellationToken ct)
    {
        // Super Admin is checked by role name alone, without using the computed admin set.
        if (roleName == "Super Admin")
            return !await db.Users.AnyAsync(u => u.Id != userId && u.IsActive
                && u.Role.Name == "Super Admin", ct);

        var roleId = await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => (int?)u.RoleId)
            .FirstOrDefaultAsync(ct);
        var adminRoles = await AdminRoleIdsAsync(db, ct);
        // An unknown user, or one whose stored role is not administrative, never blocks the
        // change.
        if (roleId is null || !adminRoles.Contains(roleId.Value))
            return false;
        return !await db.Users.AnyAsync(u => u.Id != userId && u.IsActive
            && adminRoles.Contains(u.RoleId), ct);
    }
}
