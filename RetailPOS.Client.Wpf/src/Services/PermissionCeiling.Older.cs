using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// User screen: you may only hand out access you have yourself. A role's permissions
/// — and a user's personal ones — must fit under the signed-in user's effective
/// permission for every module. FullAccess is expanded to each flag before comparing,
/// so granting FullAccess to a module where you only hold View is rejected.
/// </summary>
public static class PermissionCeiling
{
    public static readonly PermissionFlagsDto All = new(true, true, true, true, true, true, true, true);
    public static readonly PermissionFlagsDto None = new(false, false, false, false, false, false, false, false);

    /// <summary>FullAccess is a grant of every flag, so expand it before any comparison.</summary>
    public static PermissionFlagsDto Expand(PermissionFlagsDto f) =>
        f.FullAccess ? new PermissionFlagsDto(true, true, true, true, true, true, true, true) : f;

    public static PermissionFlagsDto For(PermissionContext permissions, PermissionModule module) =>
        permissions.CeilingFor(module);

    /// <summary>True when every flag the grant holds is also present in the ceiling.</summary>
    public static bool Fits(PermissionFlagsDto granted, PermissionFlagsDto ceiling)
    {
        var g = Expand(granted);
        var c = Expand(ceiling);
        // Each term reads "not granted, or allowed by the ceiling"; a grant with nothing set
        // always fits.
        return (!g.CanView || c.CanView)
            && (!g.CanAdd || c.CanAdd)
            && (!g.CanEdit || c.CanEdit)
            && (!g.CanDelete || c.CanDelete)
            && (!g.CanApprove || c.CanApprove)
            && (!g.CanPrint || c.CanPrint)
            && (!g.CanExport || c.CanExport)
            && (!granted.FullAccess || ceiling.FullAccess);
    }

    /// <summary>Whether a set of permission rows stays within the ceiling, module by module.</summary>
    public static bool RoleFits(IEnumerable<PermissionRowDto> rolePermissions,
        Func<PermissionModule, PermissionFlagsDto> ceiling,
        Func<PermissionModule, bool> isEntitled)
    {
        foreach (var row in rolePermissions)
        {
            // Rows naming an unknown module are skipped rather than rejected.
            if (!Enum.TryParse<PermissionModule>(row.Module, out var m)) continue;
            // Modules the user isn't entitled to are skipped, so a role's grants there don't block
            // the assignment.
            if (!isEntitled(m)) continue;
            var granted = new PermissionFlagsDto(row.CanView, row.CanAdd, row.CanEdit, row.CanDelete,
                row.CanApprove, row.CanPrint, row.CanExport, row.FullAccess);
            if (!Fits(granted, ceiling(m))) return false;
        }
        return true;
    }

    /// <summary>
    /// The role ids a user may be assigned. Vendor SuperAdmin may hand out any role;
    /// everyone else only roles whose permissions sit inside their own ceiling.
    /// One fetch per role.
    /// </summary>
    public static async Task<HashSet<int>> AllowedRoleIdsAsync(
        IEnumerable<RoleDto> roles, IRolePermissionApiClient api, PermissionContext permissions,
        CancellationToken ct = default)
    {
        var allowed = new HashSet<int>();
        foreach (var role in roles)
        {
            // Hidden roles are left out for everyone, including vendor SuperAdmin.
            if (RoleRules.IsHiddenFromLists(role.Name)) continue;

            // SuperAdmin skips the check and makes no permission fetch at all.
            if (permissions.IsVendorSuperAdmin)
            {
                allowed.Add(role.Id);
                continue;
            }

            // One sequential API call per role; a failure propagates and aborts the whole
            // computation.
            var perms = await api.GetPermissionsForRoleAsync(role.Id, ct);
            if (RoleFits(perms, m => permissions.CeilingFor(m), permissions.IsModuleEntitled))
                allowed.Add(role.Id);
        }
        return allowed;
    }
}
