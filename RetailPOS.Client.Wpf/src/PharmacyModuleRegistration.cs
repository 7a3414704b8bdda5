/*
 * Registers the pharmacy view models as transient entries in the composition root's service
 * collection, so each resolution constructs a new instance. Their constructor dependencies come
 * from registrations made elsewhere.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Pharmacy;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Pharmacy module — registers its ViewModels in the main Client.Wpf composition root.
/// </summary>
public static class PharmacyModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        // Each line maps a class to itself; a caller resolving by an interface or base type would
        // not find these entries.
        services.AddTransient<PrescriptionViewModel>();
        services.AddTransient<ControlledSubstanceRegisterViewModel>();
        services.AddTransient<PharmacyStockReportViewModel>();
        services.AddTransient<PharmacySettingsViewModel>();
        services.AddTransient<ExpiryManagerViewModel>();
        services.AddTransient<PharmacyReorderViewModel>();
        services.AddTransient<DrugGenericsViewModel>();
        services.AddTransient<RefillsDueViewModel>();
        services.AddTransient<MedicationHistoryViewModel>();
        services.AddTransient<FridgeLogViewModel>();
        services.AddTransient<InsuranceClaimsViewModel>();
        services.AddTransient<TrackTraceViewModel>();
        services.AddTransient<DrugInteractionsViewModel>();
    }
}
