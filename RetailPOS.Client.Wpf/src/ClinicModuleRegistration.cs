/*
 * Adds the clinic and lab view models to the composition root's service collection, registering
 * each one under its own concrete type so pages resolve the class directly.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Clinic;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Composition-root registration for the Clinic/Medical module. Transient — each opened
/// page gets a fresh, pristine view-model instance.
/// </summary>
public static class ClinicModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        // The provider fills each view model's constructor from other registrations. Any service a
        // view model asks for must therefore be registered before it is resolved, or resolution
        // throws.
        services.AddTransient<ClinicDoctorsViewModel>();
        services.AddTransient<ClinicPatientsViewModel>();
        services.AddTransient<ClinicServicesViewModel>();
        services.AddTransient<ClinicVisitViewModel>();
        services.AddTransient<ClinicDoctorShareViewModel>();
        services.AddTransient<LabTestsViewModel>();
        services.AddTransient<LabPanelsViewModel>();
        services.AddTransient<LabOrdersViewModel>();
        services.AddTransient<ClinicQueueViewModel>();
        services.AddTransient<ClinicPrescriptionsViewModel>();
        services.AddTransient<ClinicPatientHistoryViewModel>();
        services.AddTransient<ClinicDashboardViewModel>();
    }
}
