using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Role permissions are ceilings, not wishes: a role can never carry an action the signed-in
/// user does not hold themselves.
///
/// <see cref="Fits"/> is the pure rule; <see cref="AllowedRoleIdsAsync"/> applies it to roles
/// using the signed-in user's ceiling from <see cref="PermissionContext"/>. FullAccess is
/// expanded into "everything" before comparing.
/// </summary>
public static class PermissionCeiling
{
    /// <summary>FullAccess counts as holding every individual action.</summary>
    public static PermissionFlagsDto Expand(PermissionFlagsDto f) => f.FullAccess ? All : f;

    public static readonly PermissionFlagsDto All = new(
        CanView: true, CanAdd: true, CanEdit: true, CanDelete: true, CanApprove: true, CanPrint: true, CanExport: true, FullAccess: true);

    public static readonly PermissionFlagsDto None = new(
        CanView: false, CanAdd: false, CanEdit: false, CanDelete: false, CanApprove: false, CanPrint: false, CanExport: false, FullAccess: false);

    /// <summary>
    /// One module's ceiling from the signed-in user's <see cref="PermissionContext"/>.
    /// </summary>
    public static PermissionFlagsDto For(PermissionContext permissions, PermissionModule module)
        => permissions.CeilingFor(module);

    /// <summary>
    /// Pure escalation rule: does <paramref name="granted"/> stay within <paramref name="ceiling"/>?
    /// A FullAccess flag only "fits" a ceiling that is itself FullAccess - otherwise a ceiling of
    /// View+Add could be silently turned into unlimited access by one ticked box.
    /// </summary>
    public static bool Fits(PermissionFlagsDto granted, PermissionFlagsDto ceiling)
    {
        // Expanding both sides makes FullAccess on either side compare as all seven individual
        // actions.
        var g = Expand(granted);
        var c = Expand(ceiling);
        // The last clause uses the unexpanded flags, so a FullAccess grant is rejected even
        // against a ceiling that ticks all seven actions but lacks FullAccess.
        return (!g.CanView || c.CanView)
            && (!g.CanAdd || c.CanAdd)
            && (!g.CanEdit || c.CanEdit)
            && (!g.CanDelete || c.CanDelete)
            && (!g.CanApprove || c.CanApprove)
            && (!g.CanPrint || c.CanPrint)
            && (!g.CanExport || c.CanExport)
            && (!granted.FullAccess || ceiling.FullAccess);
    }

    /// <summary>
    /// True when every entitled module a role has been granted stays within <paramref name="ceiling"/>.
    /// Used to decide which roles a manager may assign to a user.
    /// </summary>
    public static bool RoleFits(
        IEnumerable<PermissionRowDto> rolePermissions,
        Func<PermissionModule, PermissionFlagsDto> ceiling,
        Func<PermissionModule, bool> isEntitled)
    {
        foreach (var row in rolePermissions)
        {
            // Rows whose module name is not a PermissionModule are ignored rather than rejecting
            // the role.
            if (!Enum.TryParse<PermissionModule>(row.Module, out var module)) continue;
            if (!isEntitled(module)) continue; // not unlocked for this store, so never in its grant
            var granted = new PermissionFlagsDto(row.CanView, row.CanAdd, row.CanEdit, row.CanDelete,
                row.CanApprove, row.CanPrint, row.CanExport, row.FullAccess);
            // The first row that exceeds the ceiling rejects the whole role. A role with no rows
            // always fits.
            if (!Fits(granted, ceiling(module))) return false;
        }
        return true;
    }

    /// <summary>
    /// Ids of roles the signed-in user is allowed to hand out: roles hidden from lists are never
    /// offered, the vendor super admin gets every other role, and everyone else only the roles
    /// that stay within their own ceiling.
    /// </summary>
    public static async Task<HashSet<int>> AllowedRoleIdsAsync(
        IEnumerable<RoleDto> roles,
        IRolePermissionApiClient api,
        PermissionContext permissions,
        CancellationToken ct = default)
    {
        var allowed = new HashSet<int>();
        foreach (var role in roles)
        {
            // This check runs before the super admin shortcut, so hidden roles stay out even for
            // the vendor super admin.
            if (RoleRules.IsHiddenFromLists(role.Name)) continue; // hidden roles are never assignable
            if (permissions.IsVendorSuperAdmin) { allowed.Add(role.Id); continue; }

            // Permissions are fetched one role at a time, with one awaited call per role that is
            // not a shortcut.
            var rows = await api.GetPermissionsForRoleAsync(role.Id, ct);
            if (RoleFits(rows, m => permissions.CeilingFor(m), permissions.IsModuleEntitled))
                allowed.Add(role.Id);
        }
        return allowed;
    }
}
