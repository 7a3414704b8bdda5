/*
 * Defines the Entity Framework Core session for the whole point-of-sale database, covering retail
 * stock, sales and purchasing, fuel station, pharmacy, clinic, catering, restaurant and accounting
 * records. Each table is exposed as a getter-only DbSet property, which EF Core also scans to add
 * that entity type to the model. OnModelCreating first applies every configuration class found in
 * the same assembly, then adds a unique invoice-number index and switches a fixed list of
 * single-column foreign keys to Restrict deletes. Last, it walks all mapped types and attaches a
 * generic soft-delete query filter to each one deriving from BaseEntity, so queries skip rows
 * flagged IsDeleted.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Subclass through the protected constructor when a provider needs its own context type; the model
/// built in OnModelCreating is shared by such subclasses.
/// </summary>
public class RetailPosDbContext : DbContext
{
    /// <summary>
    /// Takes options typed to this exact context, as a dependency-injection registration for
    /// RetailPosDbContext supplies them. A subclass cannot pass options typed to itself here, which
    /// is why the protected overload accepts the untyped base options instead.
    /// </summary>
    public RetailPosDbContext(DbContextOptions<RetailPosDbContext> options) : base(options) { }

    /// <summary>Protected constructor for provider-specific subclasses.</summary>
    protected RetailPosDbContext(DbContextOptions options) : base(options) { }

    // Master data
    public DbSet<Category> Categories => Set<Category>();
    /// <summary>
    /// Each property calls Set&lt;T&gt;() when read, so none of them holds a field; adding a new
    /// entity means adding a property like these or a configuration class, otherwise the type is
    /// left out of the model unless reached through a navigation.
    /// </summary>
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<Tank> Tanks => Set<Tank>();
    public DbSet<Pump> Pumps => Set<Pump>();
    public DbSet<Nozzle> Nozzles => Set<Nozzle>();
    public DbSet<NozzleShiftReading> NozzleShiftReadings => Set<NozzleShiftReading>();
    public DbSet<NozzleCreditSale> NozzleCreditSales => Set<NozzleCreditSale>();
    public DbSet<TankDipReading> TankDipReadings => Set<TankDipReading>();
    public DbSet<TankDipChartEntry> TankDipChartEntries => Set<TankDipChartEntry>();
    public DbSet<TankReceipt> TankReceipts => Set<TankReceipt>();
    public DbSet<CreditVehicle> CreditVehicles => Set<CreditVehicle>();
    public DbSet<CreditDriver> CreditDrivers => Set<CreditDriver>();
    public DbSet<FuelPrice> FuelPrices => Set<FuelPrice>();
    public DbSet<NozzleTest> NozzleTests => Set<NozzleTest>();
    public DbSet<ShiftCashMovement> ShiftCashMovements => Set<ShiftCashMovement>();
    public DbSet<AttendantCashEntry> AttendantCashEntries => Set<AttendantCashEntry>();
    public DbSet<FuelCounterSale> FuelCounterSales => Set<FuelCounterSale>();
    public DbSet<FuelOwnUse> FuelOwnUses => Set<FuelOwnUse>();
    /// <summary>
    /// The property shares its name with the entity type, so inside this class the name refers to
    /// the property, and the type needs qualification if it is ever used here.
    /// </summary>
    public DbSet<ShiftSalesmanCash> ShiftSalesmanCash => Set<ShiftSalesmanCash>();
    public DbSet<ShiftHandover> ShiftHandovers => Set<ShiftHandover>();
    public DbSet<PumpDayApproval> PumpDayApprovals => Set<PumpDayApproval>();
    public DbSet<StationRegisterEntry> StationRegisterEntries => Set<StationRegisterEntry>();
    public DbSet<AtgTankReading> AtgTankReadings => Set<AtgTankReading>();
    public DbSet<AtgDelivery> AtgDeliveries => Set<AtgDelivery>();
    public DbSet<AtgAlarm> AtgAlarms => Set<AtgAlarm>();
    public DbSet<FusionTotalReading> FusionTotalReadings => Set<FusionTotalReading>();
    public DbSet<FusionSale> FusionSales => Set<FusionSale>();
    public DbSet<FuelCoupon> FuelCoupons => Set<FuelCoupon>();
    public DbSet<BankClearing> BankClearings => Set<BankClearing>();
    public DbSet<CardSettlement> CardSettlements => Set<CardSettlement>();
    public DbSet<CardSettlementLine> CardSettlementLines => Set<CardSettlementLine>();
    public DbSet<ChequeRecord> ChequeRecords => Set<ChequeRecord>();
    public DbSet<TankVariancePosting> TankVariancePostings => Set<TankVariancePosting>();
    public DbSet<FleetRate> FleetRates => Set<FleetRate>();
    public DbSet<LoyaltyTransaction> LoyaltyTransactions => Set<LoyaltyTransaction>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeAttendance> EmployeeAttendances => Set<EmployeeAttendance>();
    public DbSet<SalaryPayment> SalaryPayments => Set<SalaryPayment>();
    public DbSet<EmployeePerformanceReview> EmployeePerformanceReviews => Set<EmployeePerformanceReview>();
    public DbSet<EmployeeLoan> EmployeeLoans => Set<EmployeeLoan>();
    public DbSet<EmployeeLoanRepayment> EmployeeLoanRepayments => Set<EmployeeLoanRepayment>();
    public DbSet<AccountingPeriod> AccountingPeriods => Set<AccountingPeriod>();
    public DbSet<AccountVoucher> AccountVouchers => Set<AccountVoucher>();
    public DbSet<MoneyTransfer> MoneyTransfers => Set<MoneyTransfer>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductBatch> ProductBatches => Set<ProductBatch>();
    public DbSet<StockLedgerEntry> StockLedgerEntries => Set<StockLedgerEntry>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StockTransferLine> StockTransferLines => Set<StockTransferLine>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockAdjustmentLine> StockAdjustmentLines => Set<StockAdjustmentLine>();

    /// <summary>
    /// Only SalesInvoice gets an index in OnModelCreating below; whether other document tables here
    /// have keys or indexes depends on their configuration classes.
    /// </summary>
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceLine> SalesInvoiceLines => Set<SalesInvoiceLine>();
    public DbSet<SalesInvoicePayment> SalesInvoicePayments => Set<SalesInvoicePayment>();
    public DbSet<Quotation> Quotations => Set<Quotation>();
    public DbSet<QuotationLine> QuotationLines => Set<QuotationLine>();
    public DbSet<SalesReturn> SalesReturns => Set<SalesReturn>();
    public DbSet<SalesReturnLine> SalesReturnLines => Set<SalesReturnLine>();

    public DbSet<SupplierGroup> SupplierGroups => Set<SupplierGroup>();
    public DbSet<PaymentTerm> PaymentTerms => Set<PaymentTerm>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceLine> PurchaseInvoiceLines => Set<PurchaseInvoiceLine>();
    public DbSet<PurchaseInvoicePayment> PurchaseInvoicePayments => Set<PurchaseInvoicePayment>();
    public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
    public DbSet<PurchaseReturnLine> PurchaseReturnLines => Set<PurchaseReturnLine>();

    public DbSet<CustomerGroup> CustomerGroups => Set<CustomerGroup>();
    public DbSet<CustomerType>  CustomerTypes  => Set<CustomerType>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerPayment> CustomerPayments => Set<CustomerPayment>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();

    /// <summary>
    /// FbrSettings and later TaxComplianceModuleSettings, ZatcaSettings and OptionalModuleSettings
    /// reuse the type name as the property name, as ShiftSalesmanCash does above.
    /// </summary>
    public DbSet<FbrSettings> FbrSettings => Set<FbrSettings>();
    public DbSet<FbrInvoiceSubmission> FbrInvoiceSubmissions => Set<FbrInvoiceSubmission>();

    public DbSet<TaxComplianceModuleSettings> TaxComplianceModuleSettings => Set<TaxComplianceModuleSettings>();

    public DbSet<ZatcaSettings> ZatcaSettings => Set<ZatcaSettings>();

    public DbSet<PrintDesign> PrintDesigns => Set<PrintDesign>();
    public DbSet<PrintDesignVersion> PrintDesignVersions => Set<PrintDesignVersion>();

    public DbSet<ReportStudioDesign> ReportStudioDesigns => Set<ReportStudioDesign>();
    public DbSet<ReportStudioDesignVersion> ReportStudioDesignVersions => Set<ReportStudioDesignVersion>();

    public DbSet<BillingDesign> BillingDesigns => Set<BillingDesign>();
    public DbSet<BillingDesignVersion> BillingDesignVersions => Set<BillingDesignVersion>();

    public DbSet<CustomerBill> CustomerBills => Set<CustomerBill>();

    /// <summary>
    /// Kept as tables separate from the live SalesInvoice, PurchaseInvoice and JournalEntry sets,
    /// so queries on those live sets do not return these rows.
    /// </summary>
    public DbSet<HistoricalSalesInvoice>      HistoricalSalesInvoices      => Set<HistoricalSalesInvoice>();
    public DbSet<HistoricalSalesInvoiceLine>  HistoricalSalesInvoiceLines  => Set<HistoricalSalesInvoiceLine>();
    public DbSet<HistoricalPurchaseInvoice>   HistoricalPurchaseInvoices   => Set<HistoricalPurchaseInvoice>();
    public DbSet<HistoricalPurchaseInvoiceLine> HistoricalPurchaseInvoiceLines => Set<HistoricalPurchaseInvoiceLine>();
    public DbSet<HistoricalLedgerEntry>       HistoricalLedgerEntries      => Set<HistoricalLedgerEntry>();

    public DbSet<ScreenLayout>        ScreenLayouts        => Set<ScreenLayout>();
    public DbSet<ZatcaChainState>      ZatcaChainStates      => Set<ZatcaChainState>();
    public DbSet<ZatcaInvoiceSubmission>     ZatcaInvoiceSubmissions     => Set<ZatcaInvoiceSubmission>();
    public DbSet<ZatcaCreditNoteSubmission> ZatcaCreditNoteSubmissions => Set<ZatcaCreditNoteSubmission>();
    public DbSet<OptionalModuleSettings> OptionalModuleSettings => Set<OptionalModuleSettings>();
    public DbSet<BillOfMaterial>         BillOfMaterials         => Set<BillOfMaterial>();
    public DbSet<BillOfMaterialLine>     BillOfMaterialLines     => Set<BillOfMaterialLine>();
    public DbSet<ProductionOrder>        ProductionOrders        => Set<ProductionOrder>();
    public DbSet<ProductionOrderLine>    ProductionOrderLines    => Set<ProductionOrderLine>();
    public DbSet<PaperFormTemplate>      PaperFormTemplates      => Set<PaperFormTemplate>();
    public DbSet<PaperFormScan>          PaperFormScans          => Set<PaperFormScan>();
    public DbSet<CustomerNote>           CustomerNotes           => Set<CustomerNote>();
    public DbSet<RecoveryActivity>       RecoveryActivities      => Set<RecoveryActivity>();
    /// <summary>
    /// Accounts is the target of the two MoneyTransfer account references that OnModelCreating sets
    /// to Restrict.
    /// </summary>
    public DbSet<Account>               Accounts                => Set<Account>();
    public DbSet<JournalEntry>          JournalEntries          => Set<JournalEntry>();
    public DbSet<JournalEntryLine>      JournalEntryLines       => Set<JournalEntryLine>();
    public DbSet<ExpenseCategory>      ExpenseCategories      => Set<ExpenseCategory>();
    public DbSet<Expense>              Expenses               => Set<Expense>();
    public DbSet<RecurringExpenseTemplate> RecurringExpenseTemplates => Set<RecurringExpenseTemplate>();
    public DbSet<Prescription>            Prescriptions            => Set<Prescription>();
    public DbSet<DocumentExtractionLog>   DocumentExtractionLogs   => Set<DocumentExtractionLog>();
    public DbSet<Route>                   Routes                   => Set<Route>();
    public DbSet<BookedOrder>             BookedOrders             => Set<BookedOrder>();
    public DbSet<Delivery>                Deliveries               => Set<Delivery>();
    public DbSet<DeliveryLocationPing>    DeliveryLocationPings    => Set<DeliveryLocationPing>();
    public DbSet<BookedOrderLine>          BookedOrderLines          => Set<BookedOrderLine>();
    public DbSet<PrescriptionLine>        PrescriptionLines        => Set<PrescriptionLine>();
    public DbSet<PharmacistDutyShift>     PharmacistDutyShifts     => Set<PharmacistDutyShift>();
    public DbSet<ControlledSubstanceDispenseLog> ControlledSubstanceDispenseLogs => Set<ControlledSubstanceDispenseLog>();
    /// <summary>
    /// DrugGenerics is referenced twice by DrugInteraction, through GenericAId and GenericBId, both
    /// switched to Restrict below.
    /// </summary>
    public DbSet<DrugGeneric> DrugGenerics => Set<DrugGeneric>();
    public DbSet<ProductUnitPrice> ProductUnitPrices => Set<ProductUnitPrice>();
    public DbSet<ProductUnit> ProductUnits => Set<ProductUnit>();
    public DbSet<SalesScheme> SalesSchemes => Set<SalesScheme>();
    public DbSet<StockPackBreak> StockPackBreaks => Set<StockPackBreak>();
    public DbSet<PharmacySaleDetail> PharmacySaleDetails => Set<PharmacySaleDetail>();
    public DbSet<PharmacyPanel> PharmacyPanels => Set<PharmacyPanel>();
    public DbSet<ShortageBookEntry> ShortageBookEntries => Set<ShortageBookEntry>();
    public DbSet<FridgeTemperatureLog> FridgeTemperatureLogs => Set<FridgeTemperatureLog>();
    public DbSet<PackSerial> PackSerials => Set<PackSerial>();
    public DbSet<TrackTraceEvent> TrackTraceEvents => Set<TrackTraceEvent>();
    public DbSet<DrugInteraction> DrugInteractions => Set<DrugInteraction>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<User> Users => Set<User>();
    public DbSet<ShiftSession> ShiftSessions => Set<ShiftSession>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();
    public DbSet<BackupRecord> BackupRecords => Set<BackupRecord>();
    public DbSet<SystemSetting> SystemSettings => Set<SystemSetting>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<PriceRule> PriceRules => Set<PriceRule>();
    public DbSet<NumberingSequence> NumberingSequences => Set<NumberingSequence>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<MessageLog> MessageLogs => Set<MessageLog>();

    // Tanker / mobile oil truck
    public DbSet<Tanker> Tankers => Set<Tanker>();
    /// <summary>
    /// Deleting a FuelTrip will not cascade to its FuelTripPurchase rows, because that reference is
    /// in the Restrict list in OnModelCreating.
    /// </summary>
    public DbSet<TankerCompartment> TankerCompartments => Set<TankerCompartment>();
    public DbSet<FuelTrip> FuelTrips => Set<FuelTrip>();
    public DbSet<FuelTripLoad> FuelTripLoads => Set<FuelTripLoad>();
    public DbSet<FuelTripPurchase> FuelTripPurchases => Set<FuelTripPurchase>();
    public DbSet<FuelDelivery> FuelDeliveries => Set<FuelDelivery>();
    public DbSet<FuelTripAdjustment> FuelTripAdjustments => Set<FuelTripAdjustment>();

    // Clinic / clinical practice
    public DbSet<ClinicDoctor> ClinicDoctors => Set<ClinicDoctor>();
    public DbSet<ClinicPatient> ClinicPatients => Set<ClinicPatient>();
    public DbSet<ClinicServiceItem> ClinicServiceItems => Set<ClinicServiceItem>();
    public DbSet<ClinicServicePanelPrice> ClinicServicePanelPrices => Set<ClinicServicePanelPrice>();
    public DbSet<ClinicVisit> ClinicVisits => Set<ClinicVisit>();
    public DbSet<ClinicVisitLine> ClinicVisitLines => Set<ClinicVisitLine>();
    public DbSet<ClinicDoctorSettlement> ClinicDoctorSettlements => Set<ClinicDoctorSettlement>();

    /// <summary>
    /// LabTest is referenced by LabPanelTest with Restrict delete, so a test still listed in a
    /// panel cannot be removed at the database.
    /// </summary>
    public DbSet<LabTest> LabTests => Set<LabTest>();
    public DbSet<LabTestRange> LabTestRanges => Set<LabTestRange>();
    public DbSet<LabPanel> LabPanels => Set<LabPanel>();
    public DbSet<LabPanelTest> LabPanelTests => Set<LabPanelTest>();
    public DbSet<LabOrder> LabOrders => Set<LabOrder>();
    public DbSet<LabOrderItem> LabOrderItems => Set<LabOrderItem>();

    public DbSet<ClinicToken> ClinicTokens => Set<ClinicToken>();
    public DbSet<ClinicVitals> ClinicVitals => Set<ClinicVitals>();
    public DbSet<ClinicPrescription> ClinicPrescriptions => Set<ClinicPrescription>();
    public DbSet<ClinicPrescriptionLine> ClinicPrescriptionLines => Set<ClinicPrescriptionLine>();
    public DbSet<CateringVenue> CateringVenues => Set<CateringVenue>();
    public DbSet<CateringDish> CateringDishes => Set<CateringDish>();
    public DbSet<CateringDishIngredient> CateringDishIngredients => Set<CateringDishIngredient>();
    public DbSet<CateringPackage> CateringPackages => Set<CateringPackage>();
    public DbSet<CateringPackageDish> CateringPackageDishes => Set<CateringPackageDish>();
    public DbSet<CateringEvent> CateringEvents => Set<CateringEvent>();
    public DbSet<CateringEventDish> CateringEventDishes => Set<CateringEventDish>();
    public DbSet<CateringEventCharge> CateringEventCharges => Set<CateringEventCharge>();
    public DbSet<CateringPayment> CateringPayments => Set<CateringPayment>();
    public DbSet<CateringIngredientIssue> CateringIngredientIssues => Set<CateringIngredientIssue>();
    public DbSet<CateringStaff> CateringStaff => Set<CateringStaff>();
    public DbSet<CateringEventStaff> CateringEventStaff => Set<CateringEventStaff>();
    public DbSet<CateringWagePayment> CateringWagePayments => Set<CateringWagePayment>();
    public DbSet<CateringHireItem> CateringHireItems => Set<CateringHireItem>();
    public DbSet<CateringItemIssue> CateringItemIssues => Set<CateringItemIssue>();
    public DbSet<CateringVehicle> CateringVehicles => Set<CateringVehicle>();
    public DbSet<CateringEventVehicle> CateringEventVehicles => Set<CateringEventVehicle>();
    public DbSet<CateringEventCost> CateringEventCosts => Set<CateringEventCost>();
    public DbSet<CateringChecklistItem> CateringChecklistItems => Set<CateringChecklistItem>();

    // Restaurant tables and orders
    public DbSet<RestaurantTable> RestaurantTables => Set<RestaurantTable>();
    public DbSet<RestaurantOrder> RestaurantOrders => Set<RestaurantOrder>();
    public DbSet<RestaurantOrderLine> RestaurantOrderLines => Set<RestaurantOrderLine>();

    /// <summary>
    /// The steps run in a fixed order. Configurations are applied before the Restrict loop because
    /// that loop looks up foreign keys those configurations may create or name. The soft-delete
    /// pass runs last so it sees every entity type already in the model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs the base DbContext model setup before this context adds its own configuration.
        base.OnModelCreating(modelBuilder);

        // Registers every IEntityTypeConfiguration implementation in this assembly, so per-entity
        // mappings live in their own classes. The unique InvoiceNo index that follows makes the
        // database reject a second SalesInvoice with the same number, soft-deleted rows included,
        // since the index sits on the table and not behind the query filter.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(RetailPosDbContext).Assembly);

        // InvoiceNo is unique
        modelBuilder.Entity<SalesInvoice>()
            .HasIndex(i => i.InvoiceNo)
            .IsUnique();

        // SQL Server refuses a table that two cascading delete paths reach. These references keep
        // their rows (Restrict) instead of cascading, which leaves every table one delete path.
        foreach (var (entity, fkProperty) in new (Type, string)[]
        {
            (typeof(MoneyTransfer), nameof(MoneyTransfer.FromAccountId)), (typeof(MoneyTransfer), nameof(MoneyTransfer.ToAccountId)),
            (typeof(DrugInteraction), nameof(DrugInteraction.GenericAId)), (typeof(DrugInteraction), nameof(DrugInteraction.GenericBId)),
            (typeof(Product), nameof(Product.BaseUnitId)), (typeof(Product), nameof(Product.PurchaseUnitId)), (typeof(Product), nameof(Product.SalesUnitId)),
            (typeof(SalesScheme), nameof(SalesScheme.BuyUnitId)), (typeof(SalesScheme), nameof(SalesScheme.FreeUnitId)),
            (typeof(StockPackBreak), nameof(StockPackBreak.FromUnitId)), (typeof(StockPackBreak), nameof(StockPackBreak.ToUnitId)),
            (typeof(StockTransfer), nameof(StockTransfer.FromWarehouseId)), (typeof(StockTransfer), nameof(StockTransfer.ToWarehouseId)),
            (typeof(BillOfMaterialLine), nameof(BillOfMaterialLine.ComponentProductId)), (typeof(BillOfMaterialLine), nameof(BillOfMaterialLine.UnitId)),
            (typeof(ProductionOrderLine), nameof(ProductionOrderLine.ComponentProductId)), (typeof(ProductionOrderLine), nameof(ProductionOrderLine.UnitId)),
            (typeof(LabPanelTest), nameof(LabPanelTest.LabTestId)),
            (typeof(Nozzle), nameof(Nozzle.TankId)),
            (typeof(SalesInvoice), nameof(SalesInvoice.ShiftSessionId)),
            (typeof(SalesReturn), nameof(SalesReturn.OriginalSalesInvoiceId)),
            (typeof(SalesReturnLine), nameof(SalesReturnLine.SalesInvoiceLineId)),
            (typeof(PurchaseInvoice), nameof(PurchaseInvoice.SupplierId)),
            (typeof(TankReceipt), nameof(TankReceipt.PurchaseInvoiceId)),
            (typeof(FuelTripPurchase), nameof(FuelTripPurchase.FuelTripId)),
        })
        {
            // Single throws unless exactly one foreign key on the type is made of just that
            // property, so a renamed property or a key not present in the model stops model
            // building at startup. Example: for (Product, BaseUnitId) the key on Product whose
            // only column is BaseUnitId is found and set to Restrict, so deleting a Unit that a
            // product still uses fails in the database instead of removing the product. Composite
            // keys never match because of the count check.
            modelBuilder.Entity(entity).Metadata.GetForeignKeys()
                .Single(fk => fk.Properties.Count == 1 && fk.Properties[0].Name == fkProperty)
                .DeleteBehavior = DeleteBehavior.Restrict;
        }

        // Global soft-delete query filter for all BaseEntity subclasses
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // IsAssignableFrom is true for BaseEntity itself and for every class deriving from it
            // at any depth. Types outside that hierarchy get no filter, so their queries return
            // all rows.
            if (typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
            {
                // HasQueryFilter needs the entity type at compile time, but here it is only known
                // at run time, so the private static method is found by name and closed over the
                // runtime type with MakeGenericMethod. The null target passed to Invoke is allowed
                // because the method is static. The ! asserts the lookup succeeds, so renaming
                // SetSoftDeleteFilter without keeping the nameof link would break this call.
                typeof(RetailPosDbContext)
                    .GetMethod(nameof(SetSoftDeleteFilter),
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(null, new object[] { modelBuilder });
            }
        }
    }

    /// <summary>
    /// Builds the filter for one entity type. For Product the result is e =&gt; !e.IsDeleted, so
    /// every LINQ query over Products, including loads through navigations, has NOT IsDeleted added
    /// to its SQL WHERE clause. A row deleted this way stays in its table and still counts for
    /// foreign keys and unique indexes. IgnoreQueryFilters on a query returns those rows as well.
    /// </summary>
    private static void SetSoftDeleteFilter<T>(ModelBuilder modelBuilder) where T : BaseEntity
    {
        // Gets the builder for an entity already in the model, since the caller only passes types
        // taken from GetEntityTypes.
        var builder = modelBuilder.Entity<T>();
        // The parameter is the row variable of the lambda; the same instance must appear in both
        // the body and the Lambda call, or the expression refers to an unbound parameter.
        var param = System.Linq.Expressions.Expression.Parameter(typeof(T), "e");
        // Resolves IsDeleted by name on T, which finds the member T inherits from BaseEntity.
        var prop = System.Linq.Expressions.Expression.Property(param, nameof(BaseEntity.IsDeleted));
        // Not needs a bool operand here to yield the plain bool that Func<T, bool> requires; a
        // nullable flag would produce bool? and make the Lambda call below throw.
        var body = System.Linq.Expressions.Expression.Not(prop);
        var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(body, param);
        // Runs after ApplyConfigurationsFromAssembly, so if a configuration class had already set
        // an unnamed filter on this type, this call overwrites it rather than combining the two.
        builder.HasQueryFilter(lambda);
    }
}
