using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Diagnostics;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Backfills the default role tree for databases upgraded from the flat-role
/// schema (every role ParentRoleId NULL). Runs EXACTLY ONCE, governed by the
/// user-invisible "Roles.TreeVersion" system setting — so it never recurs and
/// nested roles are never clobbered afterwards. Fully fail-soft.
/// </summary>
public static class RoleTreeBackfill
{
    public const string VersionKey = "Roles.TreeVersion";
    private const string CurrentVersion = "1";

    /// <summary>
    /// Detects the pre-existing seeded roles and re-parents them
    /// deterministically, then stamps the version. When the database holds
    /// no roles yet, nothing is changed and the version is not stamped, so
    /// the backfill runs again on a later start.
    /// </summary>
    public static async Task ApplyAsync(RetailPosDbContext db)
    {
        try
        {
            // One-time only (setting is hidden from Settings UI).
            if (await db.SystemSettings.AsNoTracking()
                    .AnyAsync(s => s.Key == VersionKey)) return;

            // Loaded with tracking, so the parent and sort edits below are written by
            // SaveChangesAsync.
            var roles = await db.Roles.ToListAsync();
            if (roles.Count == 0) return; // fresh DB, seeder not run yet — leave for next boot

            var superAdmin = roles.FirstOrDefault(r => r.Name == "Super Admin");
            var manager = roles.FirstOrDefault(r => r.Name == "Manager");
            // Other roles go under Manager, or straight under Super Admin when there is no
            // Manager. With neither, they stay top-level.
            var managerParent = manager ?? superAdmin;

            // Only an unparented Manager is moved, so an existing parent is kept.
            if (superAdmin is not null && manager is not null && manager.ParentRoleId is null)
                manager.ParentRoleId = superAdmin.Id;                // Super Admin -> Manager
            if (superAdmin is not null) superAdmin.ParentRoleId = null; // Super Admin is the apex

            var sort = 0;
            // Cashier roles sort after all others. Within each group, names sort
            // case-insensitively, e.g. Auditor 0, stock 1, then a cashier role 2.
            foreach (var r in roles.OrderBy(r => RoleRules.IsCashier(r.Name) ? 1 : 0).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Super Admin and Manager keep their parent and SortOrder as set above.
                if (ReferenceEquals(r, superAdmin) || ReferenceEquals(r, manager)) continue;
                if (r.ParentRoleId is null && managerParent is not null) r.ParentRoleId = managerParent.Id;
                r.SortOrder = sort++;
            }

            // The stamp is saved together with the role edits, so both commit or neither does.
            db.SystemSettings.Add(new SystemSetting { Key = VersionKey, Value = CurrentVersion });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Drops the pending edits so a later save on this context cannot persist them. With no
            // stamp saved, the backfill retries on the next start.
            db.ChangeTracker.Clear();
            LocalLog.Write("roles", "Role tree backfill skipped", ex);
        }
    }
}
