using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Edits permissions one role and one module at a time, keeping each role within its parent's flags
/// for that module.
/// </summary>
public class RolePermissionService : IRolePermissionService
{
    private readonly RetailPosDbContext _db;
    private readonly ICurrentUserAccessor? _currentUser;

    public RolePermissionService(RetailPosDbContext db, ICurrentUserAccessor? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
    }

    // Every module is always returned, even when no row exists for the role yet -
    // an all-blank row stands in, which keeps the matrix complete.
    public async Task<IReadOnlyList<PermissionRowDto>> GetPermissionsForRoleAsync(int roleId, CancellationToken ct = default)
    {
        var byModule = await _db.Permissions.AsNoTracking()
            .Where(p => p.RoleId == roleId)
            .ToDictionaryAsync(p => p.Module, p => p, ct);

        var rows = new List<PermissionRowDto>();
        foreach (var module in Enum.GetValues<PermissionModule>())
        {
            rows.Add(byModule.TryGetValue(module, out var p)
                ? new PermissionRowDto(p.Id, p.RoleId, p.Module.ToString(), p.CanView, p.CanAdd, p.CanEdit,
                    p.CanDelete, p.CanApprove, p.CanPrint, p.CanExport, p.FullAccess)
                : new PermissionRowDto(0, roleId, module.ToString(), false, false, false, false, false, false, false, false));
        }
        // Sorts by module name text, not by enum order.
        return rows.OrderBy(r => r.Module).ToList();
    }

    public async Task UpdatePermissionAsync(int roleId, PermissionModule module, UpdatePermissionDto dto, CancellationToken ct = default)
    {
        // Cashier is locked out of the two screens that manage users and permissions, so a
        // row granting any flag there is rejected outright.
        var roleName = await _db.Roles.AsNoTracking().Where(r => r.Id == roleId).Select(r => r.Name).FirstOrDefaultAsync(ct);
        if ((dto.CanView || dto.CanAdd || dto.CanEdit || dto.CanDelete || dto.CanApprove || dto.CanPrint || dto.CanExport || dto.FullAccess)
            && !RoleRules.MayHold(roleName, module))
        {
            throw new InvalidOperationException("The Cashier role can never use User Management or Roles & Permissions - those belong to managers.");
        }

        var permission = await _db.Permissions.FirstOrDefaultAsync(p => p.RoleId == roleId && p.Module == module, ct);
        var tree = await RoleRank.LoadTreeAsync(_db, ct);
        // This runs before any row is added or changed, so a refused caller leaves nothing pending
        // in the context.
        if (!RoleRank.MayManage(await RoleRank.ResolveAsync(_db, _currentUser, ct), tree, roleId))
        {
            throw new InvalidOperationException("You can only change the permissions of roles below your own.");
        }

        // A role may not take on more than its parent holds for this module, and where it
        // loses a switch the roles below it lose it too.
        var old = RoleCeiling.Flags.Of(permission);
        var wanted = new RoleCeiling.Flags(dto.CanView, dto.CanAdd, dto.CanEdit, dto.CanDelete, dto.CanApprove,
            dto.CanPrint, dto.CanExport, dto.FullAccess);

        // A role with no parent has no ceiling; only the lock-out checks apply to it.
        if (tree.ParentOf(roleId) is { } parentId)
        {
            var parent = await _db.Permissions.AsNoTracking()
                .FirstOrDefaultAsync(p => p.RoleId == parentId && p.Module == module, ct);
            if (RoleCeiling.AddsBeyond(old, wanted, RoleCeiling.Flags.Of(parent)))
            {
                throw new InvalidOperationException($"\"{roleName}\" cannot hold more than \"{tree.Get(parentId)?.Name}\", the role above it. "
                    + $"Give \"{tree.Get(parentId)?.Name}\" this permission first.");
            }
        }

        // Some role must keep edit rights on Roles & Permissions, or nobody could ever
        // manage permissions again.
        if (module == PermissionModule.RolesPermissions && permission != null)
        {
            bool hadEdit = permission.CanEdit || permission.FullAccess;
            bool keepsEdit = dto.CanEdit || dto.FullAccess;
            if (hadEdit && !keepsEdit)
            {
                // The roles below this one lose the switch along with it, so they don't
                // count as keeping it.
                var below = tree.DescendantsOf(roleId).ToList();
                if (!await _db.Permissions.AsNoTracking().AnyAsync(p => p.RoleId != roleId
                    && !below.Contains(p.RoleId) && p.Module == PermissionModule.RolesPermissions
                    && (p.CanEdit || p.FullAccess), ct))
                {
                    throw new InvalidOperationException(
                        "This is the last role with edit rights on Roles & Permissions - removing it would lock everyone "
                        + "out of ever managing permissions again. Grant edit rights to another role first.");
                }
            }
        }

        // A new row is added only after every check has passed.
        if (permission == null)
        {
            permission = new Permission { RoleId = roleId, Module = module };
            _db.Permissions.Add(permission);
        }

        // Every flag is overwritten, so the request replaces the whole row rather than patching
        // it.
        permission.CanView = dto.CanView;
        permission.CanAdd = dto.CanAdd;
        permission.CanEdit = dto.CanEdit;
        permission.CanDelete = dto.CanDelete;
        permission.CanApprove = dto.CanApprove;
        permission.CanPrint = dto.CanPrint;
        permission.CanExport = dto.CanExport;
        permission.FullAccess = dto.FullAccess;

        // Losing a switch takes it off every role below too; gaining one changes no one
        // under it.
        if (!RoleCeiling.Fits(old, wanted))
        {
            await TrimBelowAsync(tree, roleId, module, wanted, ct);
        }

        // The role's row and every trimmed descendant are saved together in one call.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Clamps every role below <paramref name="roleId"/> down into the ceiling it
    /// (and the role above it) now sets, top-down, so each level clamps against the level
    /// above it, which has already been settled by then.</summary>
    private async Task TrimBelowAsync(RoleHierarchy tree, int roleId, PermissionModule module,
        RoleCeiling.Flags newFlags, CancellationToken ct)
    {
        // The loop relies on each role coming after its parent. A role whose parent is not yet
        // settled falls back to its own flags and goes unclamped.
        var below = tree.DescendantsOf(roleId);
        if (below.Count == 0) return;

        // These rows are tracked, so the changes made by WriteTo are saved by the caller's
        // SaveChangesAsync.
        var rows = await _db.Permissions.Where(p => below.Contains(p.RoleId) && p.Module == module)
            .ToDictionaryAsync(p => p.RoleId, ct);

        var settled = new Dictionary<int, RoleCeiling.Flags> { [roleId] = newFlags };
        foreach (var id in below)
        {
            // A role without a row still records its clamped flags, so its children clamp against
            // them. No row is ever created for it.
            rows.TryGetValue(id, out var row);
            var held = RoleCeiling.Flags.Of(row);
            var ceiling = tree.ParentOf(id) is { } parentId && settled.TryGetValue(parentId, out var above)
                ? above : held; // no settled role above: keeps what it holds
            var clamped = RoleCeiling.Clamp(held, ceiling);

            if (row != null && clamped != held) clamped.WriteTo(row);
            settled[id] = clamped;
        }
    }

    // One flag set per module, for exactly one user. A module with no row at all is
    // absent from the map.
    public async Task<IReadOnlyDictionary<PermissionModule, PermissionFlagsDto>> GetPermissionsForUserAsync(int userId, CancellationToken ct = default)
    {
        var user = await _db.Users.AsNoTracking().Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == userId, ct);
        // An unknown user gets an empty map, which grants nothing.
        if (user is null) return new Dictionary<PermissionModule, PermissionFlagsDto>();

        return (await _db.Permissions.AsNoTracking().Where(p => p.RoleId == user.RoleId).ToListAsync(ct))
            .Where(p => RoleRules.MayHold(user.Role?.Name, p.Module))
            .ToDictionary(p => p.Module, p => new PermissionFlagsDto(p.CanView, p.CanAdd, p.CanEdit, p.CanDelete,
                p.CanApprove, p.CanPrint, p.CanExport, p.FullAccess));
    }
}
