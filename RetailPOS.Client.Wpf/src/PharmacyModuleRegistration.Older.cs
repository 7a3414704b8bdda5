/*
 * Registers three pharmacy view models as transient services, so each resolution produces a
 * separate instance with its own state.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Pharmacy;

namespace RetailPOS.Client.Wpf;

public static class PharmacyModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<PrescriptionViewModel>();
        services.AddTransient<ControlledSubstanceRegisterViewModel>();
        services.AddTransient<PharmacyStockReportViewModel>();
    }
}
