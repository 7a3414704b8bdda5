/*
 * Puts twelve settings view model types into the dependency-injection container; Register must run
 * before the service provider is built, or these screens cannot be resolved from it.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Settings and tools screens, each registered transient.
/// </summary>
public static class SettingsModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        // Order here has no effect, but registering one of these types a second time would replace
        // this entry when a single instance is resolved.
        services.AddTransient<AppearanceSettingsViewModel>();
        services.AddTransient<BusinessTypeSettingsViewModel>();
        services.AddTransient<GeneralSettingsViewModel>();
        services.AddTransient<SyncApiKeysViewModel>();
        services.AddTransient<ClientProfilesViewModel>();
        services.AddTransient<NetworkSetupViewModel>();
        services.AddTransient<DatabaseUpgradeViewModel>();
        services.AddTransient<TechnicianToolsViewModel>();
        services.AddTransient<PrinterSettingsViewModel>();
        services.AddTransient<InvoiceStudioViewModel>();
        services.AddTransient<AiAssistedEntrySettingsViewModel>();
        services.AddTransient<PdfToUblViewModel>();
    }
}
