/*
 * Registers fifteen reporting view models as transient services. None is a singleton, so each
 * resolution starts from a fresh instance, and filters or loaded results in one instance are not
 * seen by another. Each type appears once, so registration order has no effect on which
 * implementation is resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf;

public static class ReportsModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<FinancialReportsViewModel>();
        services.AddTransient<PeriodClosingViewModel>();
        services.AddTransient<ReceivablesAgingViewModel>();
        services.AddTransient<PayablesAgingViewModel>();
        services.AddTransient<SalesHistoryViewModel>();
        services.AddTransient<VoidedSalesReportViewModel>();
        services.AddTransient<VatSummaryReportViewModel>();
        services.AddTransient<ReportsHubViewModel>();
        services.AddTransient<MonthlyReportPackageViewModel>();
        services.AddTransient<AttendantAccountabilityViewModel>();
        services.AddTransient<ReportRunnerViewModel>();
        services.AddTransient<ReportStudioViewModel>();
        services.AddTransient<ReportPackViewModel>();
        services.AddTransient<BillingViewModel>();
    }
}
