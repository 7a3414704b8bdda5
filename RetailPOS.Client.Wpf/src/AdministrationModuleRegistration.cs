/*
 * Registers each administration view model by its concrete type only, with no interface mapping,
 * so a screen must be requested by its class.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Administration;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Administration module - users and roles, audit, terminals, backups, migration, automation,
/// modules, tax compliance and messaging settings; each a fresh view model per resolve.
/// </summary>
public static class AdministrationModuleRegistration
{
    /// <summary>
    /// Call once per service collection: a second call adds duplicate descriptors, and the
    /// container then resolves the last one added.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<RolePermissionsViewModel>();
        services.AddTransient<AuditTrailViewModel>();
        services.AddTransient<TerminalManagementViewModel>();
        services.AddTransient<BackupCenterViewModel>();
        services.AddTransient<DataMigrationViewModel>();
        services.AddTransient<AutomationSettingsViewModel>();
        services.AddTransient<RecurringExpensesViewModel>();
        services.AddTransient<OptionalModulesViewModel>();
        services.AddTransient<ModuleEntitlementsViewModel>();
        services.AddTransient<ProductUnitSettingsViewModel>();
        services.AddTransient<ZatcaOnboardingViewModel>();
        services.AddTransient<ZatcaSubmissionQueueViewModel>();
        services.AddTransient<ZatcaSettingsViewModel>();
        services.AddTransient<FbrSettingsViewModel>();
        services.AddTransient<FbrSubmissionQueueViewModel>();
        services.AddTransient<TaxComplianceModulesViewModel>();
        services.AddTransient<SmsSettingsViewModel>();
        services.AddTransient<WhatsAppSettingsViewModel>();
    }
}
