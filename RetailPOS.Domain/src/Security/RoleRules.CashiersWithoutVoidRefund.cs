/*
 * Holds fixed role names, compared without regard to case, and the one rule that cashiers may not
 * hold VoidSales or RefundSales. Every other role may hold any module, so MayHold("cashier",
 * RefundSales) is false and MayHold("Manager", RefundSales) is true.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Security;

public static class RoleRules
{
    public const string Cashier = "Cashier";

    public const string Manager = "Manager";

    public const string LegacySuperAdmin = "Super Admin";

    public static bool IsHiddenFromLists(string roleName) =>
        string.Equals(roleName, LegacySuperAdmin, StringComparison.OrdinalIgnoreCase);

    public static bool IsCashier(string roleName) =>
        string.Equals(roleName, Cashier, StringComparison.OrdinalIgnoreCase);

    public static bool IsManagerOnlyModule(PermissionModule module) =>
        module is PermissionModule.VoidSales or PermissionModule.RefundSales;

    public static bool MayHold(string roleName, PermissionModule module) =>
        !IsCashier(roleName) || !IsManagerOnlyModule(module);
}
