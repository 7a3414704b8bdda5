using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Employees;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Employees module — registers its ViewModels in the main Client.Wpf composition root.
/// </summary>
public static class EmployeeModuleRegistration
{
    /// <summary>
    /// A transient that implements IDisposable and is resolved from the root provider is disposed
    /// only when that provider is disposed.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<EmployeeSetupViewModel>();
        services.AddTransient<AttendanceViewModel>();
        services.AddTransient<PayrollViewModel>();
        services.AddTransient<PerformanceReviewViewModel>();
        services.AddTransient<EmployeeLoanViewModel>();
    }
}
