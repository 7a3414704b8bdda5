using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf;

/// <summary>
/// Fuel-station retail module — registers View-Models in the main Client.Wpf composition
/// root. Transient — each opened window gets a fresh, pristine view-model instance.
/// </summary>
public static class FuelStationModuleRegistration
{
    /// <summary>
    /// These are mostly transient view-models, plus two services bound to interfaces near the end.
    /// The owner-report publisher is scoped rather than transient, so every resolve inside one
    /// scope shares a single publisher, while each view-model is new per resolve. The
    /// manager-approval prompt is transient, so each request for that contract builds a new prompt.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        // Only the concrete classes are registered. A consumer asking for a base type or interface
        // of these view-models finds nothing.
        services.AddTransient<ReceiptEntryViewModel>();
        services.AddTransient<PaymentEntryViewModel>();
#if FUEL_SCREENS // issue 19 brings TankSetupViewModel in
        services.AddTransient<TankSetupViewModel>();
#endif
        services.AddTransient<PumpSetupViewModel>();
#if FUEL_SCREENS // issue 19 brings NozzleSetupViewModel in
        services.AddTransient<NozzleSetupViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings FuelPriceViewModel in
        services.AddTransient<FuelPriceViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings FuelShiftReadingViewModel in
        services.AddTransient<FuelShiftReadingViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings TankReceivingViewModel in
        services.AddTransient<TankReceivingViewModel>();
#endif
        services.AddTransient<TankDipViewModel>();
#if FUEL_SCREENS // issue 19 brings TankShiftDipViewModel in
        services.AddTransient<TankShiftDipViewModel>();
#endif
        services.AddTransient<TankDipChartViewModel>();
#if FUEL_SCREENS // issue 19 brings CreditVehicleViewModel in
        services.AddTransient<CreditVehicleViewModel>();
#endif
        services.AddTransient<CustomerStatementViewModel>();
        services.AddTransient<StatementSummaryViewModel>();
        services.AddTransient<NozzleTestViewModel>();
        services.AddTransient<AiAssistedEntryViewModel>();
        services.AddTransient<CreditDriverViewModel>();
        services.AddTransient<FuelSalesReportViewModel>();
        services.AddTransient<FuelGainLossViewModel>();
        services.AddTransient<MobileSyncInboxViewModel>();
        services.AddTransient<PaperFormDesignerViewModel>();
#if FUEL_SCREENS // issue 19 brings PaperFormScanViewModel in
        services.AddTransient<PaperFormScanViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings CreditSlipEntryViewModel in
        services.AddTransient<CreditSlipEntryViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings this in
        services.AddTransient<FuelShiftWorkflowViewModel>();
#endif
        services.AddTransient<QuickTankSaleViewModel>();
#if FUEL_SCREENS // issue 19 brings CashDropsViewModel in
        services.AddTransient<CashDropsViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings AttendantShortagesViewModel in
        services.AddTransient<AttendantShortagesViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings FastFuelSaleViewModel in
        services.AddTransient<FastFuelSaleViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings DailySalesReportViewModel in
        services.AddTransient<DailySalesReportViewModel>();
#endif
        services.AddTransient<TankStockControlViewModel>();
        services.AddTransient<TankDryOutCountViewModel>();
#if FUEL_SCREENS // issue 19 brings PumpShiftCorrectionViewModel in
        services.AddTransient<PumpShiftCorrectionViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings DaySheetViewModel in
        services.AddTransient<DaySheetViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings SalesmanCashViewModel in
        services.AddTransient<SalesmanCashViewModel>();
#endif
        services.AddTransient<MissingDaysViewModel>();
        services.AddTransient<PumpAutomationViewModel>();
#if FUEL_SCREENS // issue 19 brings PumpAnalyticsViewModel in
        services.AddTransient<PumpAnalyticsViewModel>();
#endif
#if FUEL_SCREENS // issue 19 brings ShopServicesViewModel in
        services.AddTransient<ShopServicesViewModel>();
#endif
        services.AddTransient<EquipmentSafetyViewModel>();
#if FUEL_SCREENS // issue 19 brings PumpStaffViewModel in
        services.AddTransient<PumpStaffViewModel>();
#endif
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
#if FUEL_SCREENS // issue 19 brings CardsChequesViewModel in
        services.AddTransient<CardsChequesViewModel>();
#endif
        // Day-sheet email approval — maps to a public interface so the ViewModel depends
        // on the contract, not this concrete class.
        services.AddScoped<RetailPOS.Client.Wpf.Services.IOwnerReportPublisher, RetailPOS.Client.Wpf.Services.OwnerReportPublisher>();
        // Order among these calls does not matter for resolution, because each is a different
        // service type and no registration here replaces another.
        services.AddTransient<FleetAccountsViewModel>();
        // Live Pump Dashboard.
        services.AddTransient<PumpDashboardViewModel>();

        // Manager-approval modal prompt — maps to a public interface so ViewModels depend
        // only on the contract, not this concrete WPF class.
        services.AddTransient<RetailPOS.Client.Wpf.Services.IManagerApprovalPrompt, RetailPOS.Client.Wpf.Services.ManagerApprovalPrompt>();
    }
}
