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
        services.AddTransient<AppearanceSettingsViewModel>();
        services.AddTransient<BusinessTypeSettingsViewModel>();
        services.AddTransient<GeneralSettingsViewModel>();
#if SETTINGS_SCREENS // issue 21 brings SyncApiKeysViewModel in
        services.AddTransient<SyncApiKeysViewModel>();
#endif
        services.AddTransient<ClientProfilesViewModel>();
        services.AddTransient<NetworkSetupViewModel>();
        services.AddTransient<DatabaseUpgradeViewModel>();
        services.AddTransient<TechnicianToolsViewModel>();
#if SETTINGS_SCREENS // issue 21 brings PrinterSettingsViewModel in
        services.AddTransient<PrinterSettingsViewModel>();
#endif
#if SETTINGS_SCREENS // issue 21 brings InvoiceStudioViewModel in
        services.AddTransient<InvoiceStudioViewModel>();
#endif
        services.AddTransient<AiAssistedEntrySettingsViewModel>();
#if SETTINGS_SCREENS // issue 21 brings PdfToUblViewModel in
        services.AddTransient<PdfToUblViewModel>();
#endif
    }
}
