using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Who is asking: the system, a vendor session, or a signed-in user with a role.</summary>
internal sealed record RoleActor(bool Unrestricted, int? RoleId, int? UserId)
{
    public static readonly RoleActor System = new(true, null, null);
}

/// <summary>
/// A user may only manage roles that sit below their own in the role tree. The system and vendor
/// sessions are unrestricted. The <c>Roles.OwnerMayBuild</c> setting lets a role that holds add rights
/// on roles shape the tree.
/// </summary>
internal static class RoleRank
{
    /// <summary><c>UserId</c> carried by vendor sessions, which have no <c>User</c> row.</summary>
    public const int VendorUserId = -1;

    public const string OwnerMayBuildKey = "Roles.OwnerMayBuild";

    public static async Task<RoleActor> ResolveAsync(RetailPosDbContext db, ICurrentUserAccessor currentUser, CancellationToken ct)
    {
        // A missing accessor counts the same as no signed-in user and resolves to the system
        // actor.
        var userId = currentUser?.UserId;
        // Vendor sessions stay unrestricted but keep their user id, unlike the system actor.
        if (userId is null || userId == VendorUserId)
            return userId is null ? RoleActor.System : new RoleActor(true, null, userId);

        var roleId = await db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.RoleId)
            .FirstOrDefaultAsync(ct);

        // A user id with no matching row still yields a restricted actor, never an unrestricted
        // one.
        return new RoleActor(false, roleId, userId);
    }

    public static async Task<RoleHierarchy> LoadTreeAsync(RetailPosDbContext db, CancellationToken ct)
    {
        // Every role is loaded, cut down to the four columns the tree needs.
        var rows = await db.Roles.AsNoTracking()
            .Select(r => new { r.Id, r.ParentRoleId, r.Name, r.SortOrder })
            .ToListAsync(ct);

        return new RoleHierarchy(rows.Select(r => new RoleNode(r.Id, r.ParentRoleId, r.Name, r.SortOrder)));
    }

    public static bool MayManage(RoleActor actor, RoleHierarchy tree, int roleId)
    {
        if (actor.Unrestricted) return true;
        if (actor.RoleId is not { } own) return false;

        // Without a built tree there is nothing to rank against: deny.
        return tree.IsBuilt && tree.IsBelow(roleId, own);
    }

    /// <summary>A role may be placed under the actor's own role or any role below it.</summary>
    public static bool MayPlaceUnder(RoleActor actor, RoleHierarchy tree, int? parentId)
    {
        if (actor.Unrestricted) return true;
        // A role with no parent would sit at the top of the tree, so only unrestricted actors may
        // place one there.
        if (actor.RoleId is not { } own || parentId is not { } parent) return false;

        return parent == own || tree.IsBelow(parent, own);
    }

    public static async Task<bool> MayBuildAsync(RetailPosDbContext db, RoleActor actor, CancellationToken ct)
    {
        if (actor.Unrestricted) return true;
        if (actor.RoleId is not { } own) return false;

        var flag = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == OwnerMayBuildKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);

        // A missing setting reads as null and denies; only "true", in any letter case, enables
        // building.
        if (!string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase)) return false;

        // The setting alone is not enough: the role must also hold add rights on roles.
        return await db.Permissions.AsNoTracking()
            .AnyAsync(p => p.RoleId == own && p.Module == Domain.Enums.PermissionModule.Roles
                && (p.FullAccess || p.CanAdd), ct);
    }
}
