using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Security;

/// <summary>
/// Who gets what when grants reset to defaults. One policy, many callers.
/// </summary>
public static class OwnerPermissionDefaults
{
    /// <summary>
    /// Everything except vendor-only infrastructure.
    /// </summary>
    public static bool OwnerGets(PermissionModule module) => !VendorOnly.Contains(module);

    /// <summary>
    /// Demo/Unregistered opens these even though vendor-only: every vendor-only
    /// module that is not in <see cref="ClosedInDemo"/>.
    /// </summary>
    public static bool OpensInDemo(PermissionModule module) =>
        VendorOnly.Contains(module) && !ClosedInDemo.Contains(module);

    /// <summary>
    /// What Admin unlocks: the store-settings screens an Admin may run, nothing of
    /// the store's own money.
    /// </summary>
    public static readonly IReadOnlySet<PermissionModule> AdminAllowed =
        new HashSet<PermissionModule>
        {
            PermissionModule.UserManagement,
            PermissionModule.RolesPermissions,
            PermissionModule.AuditTrail,
            PermissionModule.BackupCenter,
            PermissionModule.AutomationCenter,
            PermissionModule.AppearanceSettings,
            PermissionModule.GeneralSettingsScreen,
            PermissionModule.PrinterSettingsScreen,
        };

    /// <summary>
    /// Infrastructure that bills the store, touches documents, or rewrites the
    /// database.
    /// </summary>
    public static readonly IReadOnlySet<PermissionModule> VendorOnly =
        new HashSet<PermissionModule>
        {
            PermissionModule.RestoreDatabase,
            PermissionModule.TaxComplianceModules, PermissionModule.OptionalModules,
            PermissionModule.WhatsAppSettings, PermissionModule.SmsSettings,
            PermissionModule.RecurringExpenses,
            PermissionModule.FbrSettings, PermissionModule.FbrSubmissionQueue,
            PermissionModule.ZatcaSettings, PermissionModule.ZatcaSubmissionQueue,
            PermissionModule.TerminalManagement, PermissionModule.DataMigration,
            PermissionModule.BusinessTypeSettings,
            PermissionModule.MobileSyncSettings,
            PermissionModule.ClientProfilesSettings,
            PermissionModule.AiAssistedEntrySettingsScreen,
            PermissionModule.InvoiceStudio,
            PermissionModule.ModuleEntitlements,
            // The unassigned catch-all; a branch-safe screen gets its own typed row instead.
            PermissionModule.Settings,
        };

    /// <summary>
    /// Vendor-only modules that stay closed even in Demo/Unregistered.
    /// </summary>
    public static readonly IReadOnlySet<PermissionModule> ClosedInDemo =
        new HashSet<PermissionModule>
        {
            PermissionModule.BusinessTypeSettings,
            PermissionModule.TaxComplianceModules,
            PermissionModule.FbrSettings, PermissionModule.FbrSubmissionQueue,
            PermissionModule.ZatcaSettings, PermissionModule.ZatcaSubmissionQueue,
            PermissionModule.RestoreDatabase,
            PermissionModule.ClientProfilesSettings,
            PermissionModule.ModuleEntitlements,
        };
}
