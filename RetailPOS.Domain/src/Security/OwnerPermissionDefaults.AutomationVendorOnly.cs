/*
 * Sets out which permission modules a shop owner receives by default and which open in demo mode.
 * OwnerGets allows every module except those in VendorOnly. OpensInDemo opens only vendor-only
 * modules that ClosedInDemo does not list. Every ClosedInDemo entry is also in VendorOnly, so demo
 * opens 11 of the 20 vendor-only modules. Neither method reads AdminAllowed, and none of its seven
 * modules is vendor-only.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Security;

public static class OwnerPermissionDefaults
{
    public static readonly IReadOnlySet<PermissionModule> AdminAllowed = new HashSet<PermissionModule>
    {
        PermissionModule.UserManagement,
        PermissionModule.RolesPermissions,
        PermissionModule.AuditTrail,
        PermissionModule.BackupCenter,
        PermissionModule.AppearanceSettings,
        PermissionModule.GeneralSettingsScreen,
        PermissionModule.PrinterSettingsScreen
    };

    public static readonly IReadOnlySet<PermissionModule> VendorOnly = new HashSet<PermissionModule>
    {
        PermissionModule.RestoreDatabase,
        PermissionModule.TaxComplianceModules,
        PermissionModule.OptionalModules,
        PermissionModule.WhatsAppSettings,
        PermissionModule.SmsSettings,
        PermissionModule.AutomationCenter,
        PermissionModule.RecurringExpenses,
        PermissionModule.FbrSettings,
        PermissionModule.FbrSubmissionQueue,
        PermissionModule.ZatcaSettings,
        PermissionModule.ZatcaSubmissionQueue,
        PermissionModule.TerminalManagement,
        PermissionModule.DataMigration,
        PermissionModule.BusinessTypeSettings,
        PermissionModule.MobileSyncSettings,
        PermissionModule.ClientProfilesSettings,
        PermissionModule.AiAssistedEntrySettingsScreen,
        PermissionModule.InvoiceStudio,
        PermissionModule.ModuleEntitlements,
        PermissionModule.Settings
    };

    public static readonly IReadOnlySet<PermissionModule> ClosedInDemo = new HashSet<PermissionModule>
    {
        PermissionModule.BusinessTypeSettings,
        PermissionModule.TaxComplianceModules,
        PermissionModule.FbrSettings,
        PermissionModule.FbrSubmissionQueue,
        PermissionModule.ZatcaSettings,
        PermissionModule.ZatcaSubmissionQueue,
        PermissionModule.RestoreDatabase,
        PermissionModule.ClientProfilesSettings,
        PermissionModule.ModuleEntitlements
    };

    /// <summary>
    /// Any module missing from VendorOnly, including modules in none of the sets, counts as granted
    /// to the owner.
    /// </summary>
    public static bool OwnerGets(PermissionModule module) => !VendorOnly.Contains(module);

    /// <summary>
    /// For example, AutomationCenter opens in demo and FbrSettings does not. UserManagement returns
    /// false here, even though OwnerGets allows it, because it is not vendor-only.
    /// </summary>
    public static bool OpensInDemo(PermissionModule module) => VendorOnly.Contains(module) && !ClosedInDemo.Contains(module);
}
