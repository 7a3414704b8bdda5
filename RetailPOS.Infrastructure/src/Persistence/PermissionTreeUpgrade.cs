using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Brings an EXISTING database into line with the permission tree, in place.
/// EnsureCreatedAsync never revises a database that already exists, so this runs
/// separately.
///
/// Idempotent: run at every startup, it does nothing once the tree matches. Two changes:
///
/// 1. The "Manager" role is created if missing, and each of its permission rows is set
///    to the template from OwnerPermissionDefaults. A module the owner gets has every
///    right on; a module the owner does not get has every right off. Soft-deleted rows
///    are restored.
///
/// 2. The old "Super Admin" role, if present, is retired: its users move to "Manager",
///    its permission rows are removed and the role itself is deleted.
///
/// All eight rights of a row are set together.
/// </summary>
public static class PermissionTreeUpgrade
{
    /// <param name="Changed">True only when the database actually moved.</param>
    /// <param name="UsersMoved">Accounts that were on the old apex role.</param>
    /// <param name="ManagerRightsSet">Manager rows created or corrected to the template.</param>
    /// <param name="SuperAdminRoleRetired">True when the old role was removed.</param>
    public sealed record Result(bool Changed, int UsersMoved, int ManagerRightsSet, bool SuperAdminRoleRetired);

    /// <summary>
    /// Applies the upgrade and returns what it did.
    /// </summary>
    public static async Task<Result> ApplyAsync(RetailPosDbContext db, CancellationToken ct = default)
    {
        // 1. Manager is found, or created and saved so that it has an id.
        var manager = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Manager", ct);
        if (manager is null)
        {
            manager = new Role
            {
                Name = "Manager",
                Description = "Runs the shop: every business screen, and from Administration and Settings only what the vendor has allowed.",
                IsSystemRole = true,
                IsActive = true,
            };
            db.Roles.Add(manager);
            // This is saved here so the new role gets its id before permission rows and moved
            // users refer to it.
            await db.SaveChangesAsync(ct);
        }

        // The query filters are ignored so that soft-deleted Manager rows are found too; otherwise
        // a module with a deleted row would get a second row added for it.
        var managerRows = await db.Permissions.IgnoreQueryFilters()
            .Where(p => p.RoleId == manager.Id)
            .ToDictionaryAsync(p => p.Module, ct);

        // 2. Manager's rights, corrected TYPE BY TYPE against OwnerPermissionDefaults.
        //    A row that already matches the template is left untouched: all on (and not
        //    deleted) where the owner gets the module, all off where the owner does not.
        var rightsSet = 0;
        foreach (PermissionModule module in Enum.GetValues<PermissionModule>())
        {
            var ownerGets = OwnerPermissionDefaults.OwnerGets(module);
            if (!managerRows.TryGetValue(module, out var row))
            {
                // A missing row grants nothing, so it already matches the template for a module
                // the owner does not get, and no row is added.
                if (!ownerGets) continue;
                db.Permissions.Add(new Permission
                {
                    RoleId = manager.Id, Module = module,
                    CanView = true, CanAdd = true, CanEdit = true, CanDelete = true,
                    CanApprove = true, CanPrint = true, CanExport = true, FullAccess = true,
                });
                rightsSet++;
                continue;
            }

            var allOn = row.CanView && row.CanAdd && row.CanEdit && row.CanDelete
                        && row.CanApprove && row.CanPrint && row.CanExport && row.FullAccess
                        && !row.IsDeleted;
            // A deleted row is not checked here, so a soft-deleted row with every right off
            // already counts as matching and stays deleted.
            var allOff = !row.CanView && !row.CanAdd && !row.CanEdit && !row.CanDelete
                         && !row.CanApprove && !row.CanPrint && !row.CanExport && !row.FullAccess;
            // For example, with ownerGets true, a row that has only CanExport off, or is deleted,
            // falls through and gets corrected.
            if ((ownerGets && allOn) || (!ownerGets && allOff)) continue;

            // A soft-deleted row does not count as granting anything, so it is restored
            // along with the corrected rights.
            row.IsDeleted = false;
            // The chained assignment sets all eight flags to the same value, so a row is never
            // left half on.
            row.CanView = row.CanAdd = row.CanEdit = row.CanDelete = row.CanApprove
                = row.CanPrint = row.CanExport = row.FullAccess = ownerGets;
            rightsSet++;
        }

        // 3. Retire the old apex role. Its users follow Manager, its rows go.
        var superAdmin = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Super Admin", ct);
        var moved = 0;
        var retired = false;
        if (superAdmin is not null)
        {
            // The list is loaded in full before any user is changed, and each user found is
            // counted once.
            foreach (var user in await db.Users.Where(u => u.RoleId == superAdmin.Id).ToListAsync(ct))
            {
                user.RoleId = manager.Id;
                moved++;
            }
            // The moved users are saved first, so the role is no longer referenced by
            // them when it is removed.
            await db.SaveChangesAsync(ct);

            db.Permissions.RemoveRange(
                await db.Permissions.Where(p => p.RoleId == superAdmin.Id).ToListAsync(ct));
            // The removal of the rows and the role is only written by the final save below.
            db.Roles.Remove(superAdmin);
            retired = true;
        }

        // The change guard covers everything this method can do.
        var changed = rightsSet > 0 || moved > 0 || retired;
        if (changed)
        {
            db.AuditLogEntries.Add(new AuditLogEntry
            {
                Module = "Security",
                Action = AuditAction.Edit,
                RecordType = nameof(PermissionTreeUpgrade),
                RecordId = 0,
                NewValuesJson = $"{{\"usersMoved\":{moved},\"managerRightsSet\":{rightsSet},\"superAdminRoleRetired\":{(retired ? "true" : "false")}}}",
                IpAddress = Environment.MachineName,
                Timestamp = DateTime.UtcNow,
            });
        }

        // This one save writes the rights, the removals and the audit entry together. When nothing
        // changed, there is nothing pending for it to write.
        await db.SaveChangesAsync(ct);
        return new Result(changed, moved, rightsSet, retired);
    }

}
