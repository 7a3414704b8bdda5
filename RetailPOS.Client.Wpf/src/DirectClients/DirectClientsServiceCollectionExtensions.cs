/*
 * Registers in one call the WPF client's local session, settings and printer services and the
 * implementation bound to each API-client interface. Each interface gets one registration, using
 * plain Add calls rather than TryAdd. The lifetimes differ by role. Session, printer-settings,
 * backup-settings, receipt-printer and kitchen-printer services are singletons shared by the whole
 * app. The current-user accessor and the API clients are scoped, one instance per DI scope. The A4
 * invoice service and the label printers are transient.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Infrastructure.Interceptors;

namespace RetailPOS.Client.Wpf.DirectClients;

public static class DirectClientsServiceCollectionExtensions
{
    /// <summary>
    /// Adds everything to the collection passed in and returns that same instance, so calls can be
    /// chained. Calling it twice adds duplicate descriptors: a single resolve then gets the later
    /// one, and an IEnumerable resolve gets both.
    /// </summary>
    public static IServiceCollection AddRetailPosDirectClients(this IServiceCollection services)
    {
        // Registered by its concrete class, with no interface, so consumers must ask for
        // UserSessionService itself. As a singleton, it is one instance holding whatever session
        // state it keeps for the life of the provider.
        services.AddSingleton<UserSessionService>();
        // Scoped, so each DI scope gets its own accessor. Resolving it from the root provider
        // makes it live as long as the root. If scope validation is on, that resolve throws
        // instead.
        services.AddScoped<ICurrentUserAccessor, WpfCurrentUserAccessor>();
        // Singleton settings services keep one instance, so anything they cache is shared by every
        // consumer. A singleton should not take scoped services such as the API clients below: it
        // would hold the first instance for the app's lifetime.
        services.AddSingleton<ILocalPrinterSettingsService, LocalPrinterSettingsService>();
        services.AddSingleton<ILocalBackupSettingsService, LocalBackupSettingsService>();
        // The receipt and kitchen printers are singletons. Moving any service that depends on a
        // scoped API client to singleton would trap that client, which is the reason the label
        // printers are transient.
        services.AddSingleton<IReceiptPrinter, WindowsReceiptPrinter>();
        // Transient, so every resolve builds a fresh A4 invoice print service.
        services.AddTransient<IA4InvoicePrintService, A4InvoicePrintService>();
        services.AddSingleton<IKitchenPrinter, WindowsKitchenPrinter>();
        // Label printers read the settings client, which is scoped, so they are made per use.
        services.AddTransient<IDrugLabelPrinter, DrugLabelPrinter>();
        services.AddTransient<ILabLabelPrinter, LabLabelPrinter>();
        // Every API-client interface from here down is scoped. Within one scope, all consumers
        // share one client instance, and so share whatever scoped services it wraps. Changing any
        // of these to singleton would break that per-scope sharing.
        services.AddScoped<IAuthApiClient, DirectAuthApiClient>();
        services.AddScoped<ICategoryApiClient, DirectCategoryApiClient>();
        services.AddScoped<IBrandApiClient, DirectBrandApiClient>();
        services.AddScoped<IUnitApiClient, DirectUnitApiClient>();
        services.AddScoped<ITaxRateApiClient, DirectTaxRateApiClient>();
        services.AddScoped<IPrintDesignApiClient, DirectPrintDesignApiClient>();
        services.AddScoped<IDocumentPrintApiClient, DirectDocumentPrintApiClient>();
        services.AddScoped<IScreenLayoutApiClient, DirectScreenLayoutApiClient>();
        services.AddScoped<IQuotationApiClient, DirectQuotationApiClient>();
        services.AddScoped<IInvoiceAmendApiClient, DirectInvoiceAmendApiClient>();
        services.AddScoped<IVatReportApiClient, DirectVatReportApiClient>();
        services.AddScoped<IReportLibraryApiClient, DirectReportLibraryApiClient>();
        services.AddScoped<IReportStudioApiClient, DirectReportStudioApiClient>();
        services.AddScoped<IBillingApiClient, DirectBillingApiClient>();
        services.AddScoped<ICurrencyApiClient, DirectCurrencyApiClient>();
        services.AddScoped<IProductApiClient, DirectProductApiClient>();
        services.AddScoped<IProductUnitApiClient, DirectProductUnitApiClient>();
        services.AddScoped<IProductImportApiClient, DirectProductImportApiClient>();
        services.AddScoped<IDataMigrationApiClient, DirectDataMigrationApiClient>();
        services.AddScoped<ICustomerApiClient, DirectCustomerApiClient>();
        services.AddScoped<ISystemSettingsApiClient, DirectSystemSettingsApiClient>();
        services.AddScoped<IMessagingApiClient, DirectMessagingApiClient>();
        services.AddScoped<ISalesApiClient, DirectSalesApiClient>();
        services.AddScoped<IDeliveryApiClient, DirectDeliveryApiClient>();
        services.AddScoped<ISalesReturnApiClient, DirectSalesReturnApiClient>();
        services.AddScoped<IShiftApiClient, DirectShiftApiClient>();
        services.AddScoped<ITerminalApiClient, DirectTerminalApiClient>();
        services.AddScoped<IRestaurantTableApiClient, DirectRestaurantTableApiClient>();
        services.AddScoped<IRestaurantOrderApiClient, DirectRestaurantOrderApiClient>();
        services.AddScoped<ISupplierApiClient, DirectSupplierApiClient>();
        services.AddScoped<IPurchaseInvoiceApiClient, DirectPurchaseInvoiceApiClient>();
        services.AddScoped<IPurchaseReturnApiClient, DirectPurchaseReturnApiClient>();
        services.AddScoped<IPurchaseOrderApiClient, DirectPurchaseOrderApiClient>();
        services.AddScoped<IStockAdjustmentApiClient, DirectStockAdjustmentApiClient>();
        services.AddScoped<IStockCountApiClient, DirectStockCountApiClient>();
        services.AddScoped<IStockTransferApiClient, DirectStockTransferApiClient>();
        services.AddScoped<IStockReportApiClient, DirectStockReportApiClient>();
        services.AddScoped<IExpenseApiClient, DirectExpenseApiClient>();
        services.AddScoped<ICashVoucherApiClient, DirectCashVoucherApiClient>();
        services.AddScoped<IMoneyTransferApiClient, DirectMoneyTransferApiClient>();
        services.AddScoped<IAccountingApiClient, DirectAccountingApiClient>();
        services.AddScoped<IReportApiClient, DirectReportApiClient>();
        services.AddScoped<IFinancialReportApiClient, DirectFinancialReportApiClient>();
        services.AddScoped<IFbrApiClient, DirectFbrApiClient>();
        services.AddScoped<ITaxComplianceModuleApiClient, DirectTaxComplianceModuleApiClient>();
        services.AddScoped<IZatcaApiClient, DirectZatcaApiClient>();
        services.AddScoped<IDataResetApiClient, DirectDataResetApiClient>();
        services.AddScoped<IOptionalModuleApiClient, DirectOptionalModuleApiClient>();
        services.AddScoped<IProductionApiClient, DirectProductionApiClient>();
        services.AddScoped<IPaperFormApiClient, DirectPaperFormApiClient>();
        // A bubble-sheet upload service sits among the API clients with the same scoped lifetime.
        services.AddScoped<IBubbleSheetUploadService, BubbleSheetUploadService>();
        services.AddScoped<IStatementApiClient, DirectStatementApiClient>();
        services.AddScoped<IMonthlyReportPackageApiClient, DirectMonthlyReportPackageApiClient>();
        services.AddScoped<IWhatsAppApiClient, DirectWhatsAppApiClient>();
        services.AddScoped<ISmsApiClient, DirectSmsApiClient>();
        services.AddScoped<IAutomationApiClient, DirectAutomationApiClient>();
        services.AddScoped<INumberingApiClient, DirectNumberingApiClient>();
        services.AddScoped<IPrescriptionApiClient, DirectPrescriptionApiClient>();
        services.AddScoped<IDocumentExtractionApiClient, DirectDocumentExtractionApiClient>();
        services.AddScoped<IDistributionApiClient, DirectDistributionApiClient>();
        services.AddScoped<IFuelDistributionApiClient, DirectFuelDistributionApiClient>();
        services.AddScoped<IControlledSubstanceApiClient, DirectControlledSubstanceApiClient>();
        services.AddScoped<IPharmacyApiClient, DirectPharmacyApiClient>();
        services.AddScoped<IClinicApiClient, DirectClinicApiClient>();
        services.AddScoped<IClinicalApiClient, DirectClinicalApiClient>();
        services.AddScoped<ILabApiClient, DirectLabApiClient>();
        services.AddScoped<ICateringApiClient, DirectCateringApiClient>();
        services.AddScoped<IFuelStationApiClient, DirectFuelStationApiClient>();
        services.AddScoped<IPumpOperationsApiClient, DirectPumpOperationsApiClient>();
        services.AddScoped<IPumpRoutineApiClient, DirectPumpRoutineApiClient>();
        services.AddScoped<IDaySheetApiClient, DirectDaySheetApiClient>();
        services.AddScoped<ICardChequeApiClient, DirectCardChequeApiClient>();
        services.AddScoped<IEmployeeApiClient, DirectEmployeeApiClient>();
        services.AddScoped<IAuditTrailApiClient, DirectAuditTrailApiClient>();
        services.AddScoped<IUserManagementApiClient, DirectUserManagementApiClient>();
        services.AddScoped<IRolePermissionApiClient, DirectRolePermissionApiClient>();
        services.AddScoped<IRoleStudioApiClient, DirectRoleStudioApiClient>();
        services.AddScoped<IBackupApiClient, DirectBackupApiClient>();
        services.AddScoped<IDatabaseUpgradeApiClient, DirectDatabaseUpgradeApiClient>();

        // The same collection is returned for fluent chaining; nothing is copied.
        return services;
    }
}
