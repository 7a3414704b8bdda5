/*
 * Registers the point-of-sale data layer and application services in the dependency injection
 * container. The configuration overload reads a connection string and forwards it to the
 * explicit-provider overload. That overload picks one EF Core context type by provider, attaches
 * the audit and period-lock interceptors to it, and aliases it as RetailPosDbContext so the
 * generic repository and services share one context per scope. Most services are scoped,
 * HTTP-backed ones are typed clients, and a background reporting service is added only outside the
 * Arabian brand. The tax compliance provider abstraction is registered twice, so registration
 * order decides which implementation a single resolution returns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Repositories;
using RetailPOS.Infrastructure.Services;
using RetailPOS.Infrastructure.Services.DataMigration;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Infrastructure;

/// <summary>
/// Extension methods for registering infrastructure services (EF Implementation).
/// </summary>
public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// This path always selects SQL Server. A Sqlite host must call the explicit-provider overload
    /// directly.
    /// </summary>
    public static IServiceCollection AddRetailPosInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Reads the ConnectionStrings:RetailPosDb entry. A missing entry throws
        // InvalidOperationException at registration time, so the failure shows up at startup
        // rather than on the first query.
        var connectionString = configuration.GetConnectionString("RetailPosDb")
            ?? throw new InvalidOperationException(
                "Connection string 'RetailPosDb' not found in configuration.");

        // Default to SQL Server for backward compatibility; explicit-provider overload below.
        return services.AddRetailPosInfrastructure(connectionString, DatabaseProvider.SqlServer);
    }

    /// <summary>
    /// Explicit-provider overload (SQL Server or Sqlite).
    /// </summary>
    public static IServiceCollection AddRetailPosInfrastructure(
        this IServiceCollection services,
        string connectionString,
        DatabaseProvider provider = DatabaseProvider.SqlServer)
    {
        // These are scoped so the DbContext options callbacks below get interceptor instances
        // belonging to the same scope as the context. Those callbacks resolve them through the
        // service provider they receive, and the options are scoped by default.
        services.AddScoped<ICurrentUserAccessor, DefaultCurrentUserAccessor>();
        services.AddScoped<AuditSaveChangesInterceptor>();
        services.AddScoped<PeriodLockInterceptor>();

        // Every provider value other than Sqlite falls to the else branch and uses SQL Server.
        if (provider == DatabaseProvider.Sqlite)
        {
            // SqliteRetailPosDbContext is a separate type so EF Core model snapshot doesn't conflict with SQL Server context
            services.AddDbContext<SqliteRetailPosDbContext>((sp, options) =>
            {
                options.UseSqlite(connectionString);
                // EF Core calls interceptors of the same kind in the order they were added. Here
                // audit comes before period lock, and the SQL Server branch keeps the same order.
                options.AddInterceptors(sp.GetRequiredService<AuditSaveChangesInterceptor>());
                options.AddInterceptors(sp.GetRequiredService<PeriodLockInterceptor>());
            });

            // Register RetailPosDbContext as an alias so IRepository<T> resolves correctly
            // Note: SqliteRetailPosDbContext inherits RetailPosDbContext
            services.AddScoped<RetailPosDbContext>(sp => sp.GetRequiredService<SqliteRetailPosDbContext>());
        }
        else
        {
            services.AddDbContext<SqlServerRetailPosDbContext>((sp, options) =>
            {
                options.UseSqlServer(connectionString);
                options.AddInterceptors(sp.GetRequiredService<AuditSaveChangesInterceptor>());
                options.AddInterceptors(sp.GetRequiredService<PeriodLockInterceptor>());
            });
            // The alias factory returns the concrete context already created for the scope. Code
            // asking for RetailPosDbContext and code asking for the provider-specific type
            // therefore share one instance and one change tracker. Only one branch runs, so each
            // call registers exactly one concrete context.
            services.AddScoped<RetailPosDbContext>(sp => sp.GetRequiredService<SqlServerRetailPosDbContext>());
        }

        // Repository
        services.AddScoped(typeof(IRepository<>), typeof(EfRepository<>));

        // Services
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IBrandService, BrandService>();
        services.AddScoped<IUnitService, UnitService>();
        services.AddScoped<ITaxRateService, TaxRateService>();
        // Scoped services live for one DI scope. Any of them that depend on RetailPosDbContext get
        // the same context instance within that scope.
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductImportService, ProductImportService>();
        services.AddScoped<IDataMigrationService, DataMigrationService>();
        services.AddScoped<IStockService, StockService>();
        services.AddScoped<IStockAdjustmentService, StockAdjustmentService>();
        services.AddScoped<IExpenseService, ExpenseService>();
        services.AddScoped<IStockCountService, StockCountService>();
        services.AddScoped<IStockTransferService, StockTransferService>();
        services.AddScoped<IStockReportService, StockReportService>();
        services.AddScoped<IAccountingService, AccountingService>();
        services.AddScoped<IReportService, ReportService>();

        // Fuel station services (daily meter readings + cash reconciliation)
        services.AddScoped<IFinancialReportService, FinancialReportService>();
        // The fuel station group uses the same scoped lifetime as the services above.
        services.AddScoped<IFuelStationService, FuelStationService>();
        services.AddScoped<ICardChequeService, CardChequeService>();
        services.AddScoped<ICashVoucherService, CashVoucherService>();
        services.AddScoped<IPumpOperationsService, PumpOperationsService>();
        services.AddScoped<IPumpRoutineService, PumpRoutineService>();
        services.AddScoped<IDaySheetService, DaySheetService>();
        services.AddScoped<IEmployeeService, EmployeeService>();

        // Country-pluggable tax/fiscal compliance router + paper-form generators.
        services.AddScoped<ITaxComplianceModuleService, TaxComplianceModuleService>();
        services.AddScoped<IOptionalModuleService, OptionalModuleService>();
        services.AddScoped<IProductionService, ProductionService>();
        services.AddScoped<IPaperFormService, PaperFormService>();
        services.AddScoped<IStatementService, StatementService>();
        services.AddScoped<IMonthlyReportPackageService, MonthlyReportPackageService>();
        // AddHttpClient registers these as typed clients. Each resolution is transient and
        // receives an HttpClient from IHttpClientFactory, which manages handler lifetimes.
        services.AddHttpClient<IWhatsAppService, WhatsAppService>();
        services.AddHttpClient<ISmsService, SmsService>();
        services.AddScoped<IAutomationService, AutomationService>();
        services.AddScoped<INumberingService, NumberingService>();
        services.AddScoped<IPrescriptionService, PrescriptionService>();
        // AI prescription scanning — pluggable extraction provider + orchestration.
        services.AddHttpClient<IDocumentExtractionProvider, ClaudeDocumentExtractionProvider>();
        // The orchestration service is scoped while the extraction provider above is a transient
        // typed client. The provider implementation can be changed at its single registration
        // line.
        services.AddScoped<IDocumentExtractionService, DocumentExtractionService>();
        services.AddScoped<IDistributionService, DistributionService>();

        // Unified Fuel Management
        services.AddScoped<IFuelDistributionService, FuelDistributionService>();
        services.AddScoped<IFuelDistributionReportService, FuelDistributionReportService>();
        services.AddScoped<IDeliveryService, DeliveryService>();


        // Controlled substances
        services.AddScoped<IControlledSubstanceService, ControlledSubstanceService>();

        // FBR integration (Digital Invoicing).
        services.AddHttpClient<IFbrIntegrationService, FbrIntegrationService>();

        // FBR reporting background service; skipped in the Arabian brand.
        if (!AppBrand.IsArabian)
        {
            // AppBrand.IsArabian is read once, at registration. The presence of this hosted
            // service is therefore fixed for the life of the host.
            services.AddHostedService<FbrReportingHostedService>();
        }

        // Tax compliance provider backed by the FBR integration.
        services.AddScoped<ITaxComplianceProvider>(sp =>
            (ITaxComplianceProvider)sp.GetRequiredService<IFbrIntegrationService>());

        // ZatcaIntegrationService is scoped, so the ITaxComplianceProvider factory further down
        // returns this same instance within a scope.
        services.AddScoped<IZatcaIntegrationService, ZatcaIntegrationService>();
        services.AddScoped<IPrintDesignService, PrintDesignService>();
        services.AddScoped<IDocumentPrintDataService, DocumentPrintDataService>();
        services.AddScoped<IScreenLayoutService, ScreenLayoutService>();
        services.AddScoped<IQuotationService, QuotationService>();
        services.AddScoped<IInvoiceAmendService, InvoiceAmendService>();
        services.AddScoped<IVatReportService, VatReportService>();
        // The report library, report studio and billing implementations live in sub-namespaces
        // that the using directives do not import, hence the qualified type names.
        services.AddScoped<RetailPOS.Application.Services.IReportLibraryService, RetailPOS.Infrastructure.Services.Reports.ReportLibraryService>();
        services.AddScoped<RetailPOS.Application.Services.IReportStudioService, RetailPOS.Infrastructure.Services.ReportStudio.ReportStudioService>();
        services.AddScoped<RetailPOS.Application.Services.IBillingService, Services.Billing.BillingService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        // This is the second ITaxComplianceProvider registration. Resolving a single
        // ITaxComplianceProvider yields the ZATCA service, while
        // IEnumerable<ITaxComplianceProvider> yields FBR then ZATCA. Each factory casts, so
        // resolution throws InvalidCastException unless the registered implementation also
        // implements ITaxComplianceProvider.
        services.AddScoped<ITaxComplianceProvider>(sp =>
            (ITaxComplianceProvider)sp.GetRequiredService<IZatcaIntegrationService>());
        services.AddScoped<IAuditTrailService, AuditTrailService>();
        services.AddScoped<IUserManagementService, UserManagementService>();
        services.AddScoped<IRolePermissionService, RolePermissionService>();
        services.AddScoped<IBackupService, BackupService>();
        services.AddScoped<IDataResetService, DataResetService>();
        services.AddScoped<IRoleStudioService, RoleStudioService>();
        services.AddScoped<IHealthCheckService, HealthCheckService>();
        services.AddScoped<IMoneyTransferService, MoneyTransferService>();

        // Automatic backups
        AutomaticBackupRegistration.AddAutomaticBackups(services);
        // AutomaticBackupRegistration is called as a plain static method on the same collection.
        // Its registrations land between the backup and upgrade services.
        services.AddScoped<IDatabaseUpgradeService, DatabaseUpgradeService>();
        services.AddScoped<ISystemSettingsService, SystemSettingsService>();
        // IMessagingService resolves to LoggingMessagingService, a separate registration from the
        // WhatsApp and SMS typed clients above.
        services.AddScoped<IMessagingService, LoggingMessagingService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IShiftService, ShiftService>();
        services.AddScoped<ITerminalService, TerminalService>();
        // IPricingEngine has a single registration. Changing the implementation on this line
        // changes it for every consumer resolved from the container.
        services.AddScoped<IPricingEngine, BasicPricingEngine>();
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<ISalesReturnService, SalesReturnService>();

        // Restaurant Services
        services.AddScoped<IRestaurantTableService, RestaurantTableService>();
        services.AddScoped<IRestaurantOrderService, RestaurantOrderService>();

        // Pharmacy, clinic, lab and catering services
        services.AddScoped<IPharmacyService, RetailPOS.Infrastructure.Services.Pharmacy.PharmacyService>();
        // The pharmacy implementation is named by its full namespace above, while these resolve
        // through the imported Services namespace.
        services.AddScoped<IClinicService, ClinicService>();
        services.AddScoped<IClinicalService, ClinicalService>();
        services.AddScoped<ILabService, LabService>();
        services.AddScoped<ICateringService, CateringService>();
        services.AddScoped<IPartyLinkService, PartyLinkService>();
        services.AddScoped<IProductUnitService, ProductUnitService>();

        // Purchase & Supplier Management Services
        services.AddScoped<ISupplierService, SupplierService>();
        // Purchase-side services are scoped like the sales services, so they share the scope's
        // context as well.
        services.AddScoped<IPurchaseInvoiceService, PurchaseInvoiceService>();
        services.AddScoped<IPurchaseReturnService, PurchaseReturnService>();
        services.AddScoped<IPurchaseOrderService, PurchaseOrderService>();

        // Authentication
        services.AddScoped<IAuthService, AuthService>();

        // Returns the same collection so calls can be chained. Calling this method twice
        // duplicates the AddScoped entries, and a single resolution then gets the last one.
        return services;
    }
}
