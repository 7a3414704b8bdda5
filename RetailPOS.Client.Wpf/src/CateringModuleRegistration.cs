/*
 * Adds the catering view models to the service collection supplied by the composition root; this
 * only records type mappings, and it has to run before the service provider is built for the types
 * to be resolvable.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Catering;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Composition-root registration for the Catering/Event module. Transient — each opened
/// page gets a fresh, pristine view-model instance.
/// </summary>
public static class CateringModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        // The order of these calls carries no meaning: each type is distinct, so resolving one
        // does not depend on which line comes first.
        services.AddTransient<CateringDashboardViewModel>();
        services.AddTransient<CateringBookingWizardViewModel>();
        services.AddTransient<CateringEventsViewModel>();
        services.AddTransient<CateringCalendarViewModel>();
        services.AddTransient<CateringDishesViewModel>();
        services.AddTransient<CateringPackagesViewModel>();
        services.AddTransient<CateringSetupViewModel>();
        services.AddTransient<CateringBillingViewModel>();
        services.AddTransient<CateringKitchenViewModel>();
        services.AddTransient<CateringResourcesViewModel>();
        services.AddTransient<CateringStaffViewModel>();
        services.AddTransient<CateringHireItemsViewModel>();
    }
}
