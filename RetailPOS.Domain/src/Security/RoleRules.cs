using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Security;

/// <summary>
/// Role name rules that the domain itself must know.
///
/// Keep this file free of presentation and logging concerns.
/// </summary>
public static class RoleRules
{
    /// <summary>The till account.</summary>
    public const string Cashier = "Cashier";

    /// <summary>
    /// The shipped role that manages staff and roles.
    /// </summary>
    public const string Manager = "Manager";

    /// <summary>
    /// A role that predates the shipped pack but has been folded into <see cref="Manager"/>.
    ///
    /// It can still exist as a live role on an older database. It must never appear in
    /// pickers.
    /// </summary>
    public const string LegacySuperAdmin = "Super Admin";

    /// <summary>
    /// Only the legacy name is hidden. The match ignores case, so "super admin" is hidden too,
    /// while null is not.
    /// </summary>
    public static bool IsHiddenFromLists(string? roleName) =>
        string.Equals(roleName, LegacySuperAdmin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this role name is the till account.
    /// </summary>
    public static bool IsCashier(string? roleName) =>
        string.Equals(roleName, Cashier, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Modules a Manager owns outright and a Cashier can never be given.
    ///
    /// <see cref="PermissionModule.Users"/> decides who else is <em>allowed to be in the
    /// building</em>; <see cref="PermissionModule.Permissions"/> decides what any of them
    /// may do.
    /// </summary>
    public static bool IsManagerOnlyModule(PermissionModule module) =>
        module is PermissionModule.Users or PermissionModule.Permissions;

    /// <summary>
    /// Whether <paramref name="roleName"/> may hold <paramref name="module"/> at all.
    /// </summary>
    public static bool MayHold(string? roleName, PermissionModule module) =>
        !IsCashier(roleName) || !IsManagerOnlyModule(module);
}
