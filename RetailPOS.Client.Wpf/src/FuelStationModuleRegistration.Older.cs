/*
 * Registers the fuel-station module with the container: thirty view models as concrete transient
 * services, plus one interface-to-implementation mapping for the manager approval prompt. Every
 * resolution constructs a new object. A view model's constructor parameters are filled from
 * whatever the collection holds when the provider is built. Order within this method does not
 * affect resolution, because no service type is registered twice here.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf;

public static class FuelStationModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddTransient<TankSetupViewModel>();
        services.AddTransient<PumpSetupViewModel>();
        services.AddTransient<NozzleSetupViewModel>();
        services.AddTransient<FuelPriceViewModel>();
        services.AddTransient<FuelShiftReadingViewModel>();
        services.AddTransient<TankReceivingViewModel>();
        services.AddTransient<TankDipViewModel>();
        services.AddTransient<TankShiftDipViewModel>();
        services.AddTransient<TankDipChartViewModel>();
        services.AddTransient<CreditVehicleViewModel>();
        services.AddTransient<CustomerStatementViewModel>();
        services.AddTransient<StatementSummaryViewModel>();
        services.AddTransient<NozzleTestViewModel>();
        services.AddTransient<AiAssistedEntryViewModel>();
        services.AddTransient<CreditDriverViewModel>();
        services.AddTransient<FuelSalesReportViewModel>();
        services.AddTransient<FuelGainLossViewModel>();
        services.AddTransient<MobileSyncInboxViewModel>();
        services.AddTransient<PaperFormDesignerViewModel>();
        services.AddTransient<PaperFormScanViewModel>();
        services.AddTransient<CreditSlipEntryViewModel>();
        services.AddTransient<FuelShiftWorkflowViewModel>();
        services.AddTransient<QuickTankSaleViewModel>();
        services.AddTransient<CashDropsViewModel>();
        services.AddTransient<AttendantShortagesViewModel>();
        services.AddTransient<FastFuelSaleViewModel>();
        services.AddTransient<DailySalesReportViewModel>();
        services.AddTransient<TankStockControlViewModel>();
        services.AddTransient<FleetAccountsViewModel>();
        services.AddTransient<PumpDashboardViewModel>();
        // Consumers depend on IManagerApprovalPrompt, and each gets its own ManagerApprovalPrompt.
        // If the interface were registered again later, the later mapping would win for single
        // resolution.
        services.AddTransient<IManagerApprovalPrompt, ManagerApprovalPrompt>();
    }
}
