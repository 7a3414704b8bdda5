using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Pharmacy;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Pharmacy module — registers its ViewModels in the main Client.Wpf composition root.
/// </summary>
public static class PharmacyModuleRegistration
{
    /// <summary>
    /// All thirteen are transient. Duplicating a line here would add a second descriptor, and
    /// resolving IEnumerable of that type would then yield two instances.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
#if PHARMACY_SCREENS // issue 20 brings PrescriptionViewModel in
        services.AddTransient<PrescriptionViewModel>();
#endif
        services.AddTransient<ControlledSubstanceRegisterViewModel>();
        services.AddTransient<PharmacyStockReportViewModel>();
        services.AddTransient<PharmacySettingsViewModel>();
        services.AddTransient<ExpiryManagerViewModel>();
#if PHARMACY_SCREENS // issue 20 brings PharmacyReorderViewModel in
        services.AddTransient<PharmacyReorderViewModel>();
#endif
        services.AddTransient<DrugGenericsViewModel>();
        services.AddTransient<RefillsDueViewModel>();
        services.AddTransient<MedicationHistoryViewModel>();
        services.AddTransient<FridgeLogViewModel>();
        services.AddTransient<InsuranceClaimsViewModel>();
        services.AddTransient<TrackTraceViewModel>();
        services.AddTransient<DrugInteractionsViewModel>();
    }
}
