using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Catering;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Composition-root registration for the Catering/Event module. Transient — each opened
/// page gets a fresh, pristine view-model instance.
/// </summary>
public static class CateringModuleRegistration
{
    /// <summary>
    /// This must run before the service provider is built, because descriptors added afterwards are
    /// not seen by that provider.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        // Every resolve constructs a new instance, so state a page needs across opens cannot be
        // kept on these view-models.
#if PHARMACY_SCREENS // issue 20 brings CateringDashboardViewModel in
        services.AddTransient<CateringDashboardViewModel>();
#endif
#if PHARMACY_SCREENS // issue 20 brings CateringBookingWizardViewModel in
        services.AddTransient<CateringBookingWizardViewModel>();
#endif
#if PHARMACY_SCREENS // issue 20 brings CateringEventsViewModel in
        services.AddTransient<CateringEventsViewModel>();
#endif
#if PHARMACY_SCREENS // issue 20 brings CateringCalendarViewModel in
        services.AddTransient<CateringCalendarViewModel>();
#endif
#if PHARMACY_SCREENS // issue 20 brings CateringDishesViewModel in
        services.AddTransient<CateringDishesViewModel>();
#endif
        services.AddTransient<CateringPackagesViewModel>();
        services.AddTransient<CateringSetupViewModel>();
        services.AddTransient<CateringBillingViewModel>();
        services.AddTransient<CateringKitchenViewModel>();
#if PHARMACY_SCREENS // issue 20 brings CateringResourcesViewModel in
        services.AddTransient<CateringResourcesViewModel>();
#endif
        services.AddTransient<CateringStaffViewModel>();
        services.AddTransient<CateringHireItemsViewModel>();
    }
}
