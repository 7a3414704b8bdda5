using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Report screens; every resolve yields a new view model, so report filters do not persist between
/// openings.
/// </summary>
public static class ReportsModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<ReportsViewModel>();
#if ACCOUNTING_SCREENS // issue 18 brings this in
        services.AddTransient<FinancialReportsViewModel>();
#endif
        services.AddTransient<PeriodClosingViewModel>();
        services.AddTransient<ReceivablesAgingViewModel>();
        services.AddTransient<PayablesAgingViewModel>();
        services.AddTransient<SalesHistoryViewModel>();
        services.AddTransient<VoidedSalesReportViewModel>();
        services.AddTransient<VatSummaryReportViewModel>();
#if ACCOUNTING_SCREENS // issue 18 brings ReportsHubViewModel in
        services.AddTransient<ReportsHubViewModel>();
#endif
        services.AddTransient<MonthlyReportPackageViewModel>();
        services.AddTransient<AttendantAccountabilityViewModel>();
#if ACCOUNTING_SCREENS // issue 18 brings ReportRunnerViewModel in
        services.AddTransient<ReportRunnerViewModel>();
#endif
#if ACCOUNTING_SCREENS // issue 18 brings ReportStudioViewModel in
        services.AddTransient<ReportStudioViewModel>();
#endif
#if ACCOUNTING_SCREENS // issue 18 brings ReportPackViewModel in
        services.AddTransient<ReportPackViewModel>();
#endif
#if SALES_SCREENS // issue 17 brings this in
        services.AddTransient<BillingViewModel>();
#endif
    }
}
