/*
 * Adds five employee view models to the container as transient services. Resolving one always
 * constructs a new object, so no screen state carries over between resolutions.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Employees;

namespace RetailPOS.Client.Wpf;

public static class EmployeeModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<EmployeeSetupViewModel>();
        services.AddTransient<AttendanceViewModel>();
        services.AddTransient<PayrollViewModel>();
        services.AddTransient<PerformanceReviewViewModel>();
        services.AddTransient<EmployeeLoanViewModel>();
    }
}
