/*
 * Registers the fuel-station view models with the composition root, together with two service
 * contracts they can request. The view models are transient, keyed by their concrete types, and
 * built only when a page asks the provider for one. The owner-report publisher is scoped, so view
 * models resolved in the same scope share it. The manager-approval prompt is transient, so each
 * consumer gets its own prompt object. Both services are exposed only through their interfaces, so
 * any view model constructor that wants them must ask for the interface type.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Fuel-station retail module — registers View-Models in the main Client.Wpf composition
/// root. Transient — each opened window gets a fresh, pristine view-model instance.
/// </summary>
public static class FuelStationModuleRegistration
{
    public static void Register(IServiceCollection services)
    {
        // From here on, each registration maps a view-model class to itself; nothing is bound to
        // an interface until the two service mappings further down.
        services.AddTransient<ReceiptEntryViewModel>();
        services.AddTransient<PaymentEntryViewModel>();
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
        services.AddTransient<TankDryOutCountViewModel>();
        services.AddTransient<PumpShiftCorrectionViewModel>();
        services.AddTransient<DaySheetViewModel>();
        services.AddTransient<SalesmanCashViewModel>();
        services.AddTransient<MissingDaysViewModel>();
        services.AddTransient<PumpAutomationViewModel>();
        services.AddTransient<PumpAnalyticsViewModel>();
        services.AddTransient<ShopServicesViewModel>();
        services.AddTransient<EquipmentSafetyViewModel>();
        services.AddTransient<PumpStaffViewModel>();
        services.AddTransient<BankReconciliationViewModel>();
        services.AddTransient<StationMoneyViewModel>();
        services.AddTransient<FleetUsageViewModel>();
        services.AddTransient<FuelCouponsViewModel>();
        services.AddTransient<FleetCollectionsViewModel>();
        services.AddTransient<FuelMarginsViewModel>();
        services.AddTransient<StationRegistersViewModel>();
        services.AddTransient<FuelOrdersViewModel>();
        services.AddTransient<TankHealthViewModel>();
        services.AddTransient<DeliveryQualityViewModel>();
        services.AddTransient<ShiftHandoverViewModel>();
        services.AddTransient<DaySignOffViewModel>();
        // Registering one of these types a second time elsewhere would not fail. When a single
        // instance is resolved, the registration added later is the one used.
        services.AddTransient<CardsChequesViewModel>();
        // Day-sheet email approval — maps to a public interface so the ViewModel depends
        // on the contract, not this concrete class.
        services.AddScoped<RetailPOS.Client.Wpf.Services.IOwnerReportPublisher, RetailPOS.Client.Wpf.Services.OwnerReportPublisher>();
        // The publisher just above is scoped, unlike the view models around it. Every view model
        // resolved within one scope receives the same publisher instance, while still getting its
        // own new view-model instance. Asking for the concrete publisher class instead of its
        // interface would fail, because only the interface is registered.
        services.AddTransient<FleetAccountsViewModel>();
        // Live Pump Dashboard.
        services.AddTransient<PumpDashboardViewModel>();

        // Manager-approval modal prompt — maps to a public interface so ViewModels depend
        // only on the contract, not this concrete WPF class.
        services.AddTransient<RetailPOS.Client.Wpf.Services.IManagerApprovalPrompt, RetailPOS.Client.Wpf.Services.ManagerApprovalPrompt>();
    }
}
