/*
 * Deletes whole categories of business data from the point-of-sale database and reports how many
 * rows each category holds. A static catalogue of groups maps each key to entity class names and
 * to the numbering sequences to restart, and EF Core model metadata turns those names into mapped
 * tables. WithRequiredGroups widens a choice by following required foreign keys, and
 * GetBlockReasonAsync refuses when issued tax-authority invoices would be lost. ResetAsync runs a
 * fixed sequence: technician check, expansion, block check and backup, then one transaction that
 * nulls optional references, deletes tables children-first, resets derived values and numbering,
 * and writes an audit row before committing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The technician's "remove data" reset. It removes the chosen groups of data in ONE database
/// transaction after a full backup has been written. The backup is taken BEFORE, the removal runs in a
/// single transaction so a failure changes nothing, an audit row is written, and the numbering of the
/// removed documents restarts. Invoices already issued to ZATCA in production or reported to FBR live
/// are never removed.
/// </summary>
public class DataResetService : IDataResetService
{
    /// <summary>The business verticals a removal group can belong to.</summary>
    public const string AreaGeneral = "General";
    /// <summary>
    /// Area values are plain display strings that are stored in Group.Area and passed on unchanged
    /// in DataResetGroupDto. A group that gives no area gets AreaGeneral from the record's default
    /// parameter.
    /// </summary>
    public const string AreaRestaurant = "Restaurant";
    public const string AreaPharmacy = "Pharmacy";
    public const string AreaPetrolPump = "Petrol pump";
    public const string AreaFuelDistribution = "Fuel distribution";
    public const string AreaClinic = "Medical clinic and laboratory";
    public const string AreaCatering = "Catering";
    public const string AreaStaff = "Staff and payroll";

    /// <summary>The removal groups, in the order they are listed. <c>Key</c> identifies a group; Area is
    /// the business vertical the group belongs to.</summary>
    public static readonly Group[] Groups =
    [
        new("sales", "Sales invoices, returns and customer payments",
            "Sales invoices, sales returns, customer receipts and their ZATCA/FBR records.", false,
            ["SalesInvoice", "SalesInvoiceLine", "SalesInvoicePayment", "SalesReturn", "SalesReturnLine",
             "CustomerPayment", "ZatcaInvoiceSubmission", "ZatcaCreditNoteSubmission", "FbrInvoiceSubmission"],
            ["SalesInvoice", "SalesReturn", "CustomerPaymentReceipt"]),
        new("quotations", "Quotations", "Price quotations given to customers.", false,
            ["Quotation", "QuotationLine"], []),
        new("bookedorders", "Booked orders and deliveries",
            "Customer order bookings, deliveries and the delivery riders' location trail.", false,
            ["BookedOrder", "BookedOrderLine", "Delivery", "DeliveryLocationPing"], []),
        new("customerbills", "Customer bills and recovery",
            "Numbered customer bills (statements of invoices) and recovery follow-up notes.", false,
            ["CustomerBill", "RecoveryActivity"],
            ["CustomerBill"]),
        new("purchases", "Purchases, returns and supplier payments",
            "Purchase orders, purchase invoices, purchase returns and supplier payments.", false,
            ["PurchaseOrder", "PurchaseOrderLine", "PurchaseInvoice", "PurchaseInvoiceLine",
             "PurchaseInvoicePayment", "PurchaseReturn", "PurchaseReturnLine", "SupplierPayment"],
            ["PurchaseInvoice", "PurchaseOrder", "PurchaseReturn", "SupplierPaymentVoucher"]),
        new("stock", "Stock movements (stock becomes zero)",
            "The stock ledger, adjustments, counts and transfers. Every product's stock becomes zero.", false,
            ["StockLedgerEntry", "StockTransfer", "StockTransferLine", "StockCount", "StockCountLine",
             "StockAdjustment", "StockAdjustmentLine", "StockPackBreak"],
            ["StockAdjustment", "StockCount", "StockTransfer"]),
        new("production", "Production orders",
            "Manufacturing / production orders made from bills of materials.", false,
            ["ProductionOrder", "ProductionOrderLine"],
            ["ProductionOrder"]),
        new("expenses", "Expenses", "Recorded expenses. Expense categories are a separate choice.", false,
            ["Expense"], []),
        new("accounting", "Journal entries and accounting periods",
            "Journal vouchers, receipt/payment vouchers to other accounts, money transfers between cash and banks, "
            + "and closed accounting periods. The chart of accounts is kept.", false,
            ["JournalEntry", "JournalEntryLine", "AccountingPeriod", "AccountVoucher", "MoneyTransfer",
             "CardSettlement", "CardSettlementLine", "ChequeRecord"],
            ["JournalVoucher"]),
        new("shifts", "Shifts and cash sessions", "Opened/closed till shifts and their notes.", false,
            ["ShiftSession", "ShiftSessionNote"], []),
        new("logs", "Notifications, message logs and scans",
            "Notifications, SMS/WhatsApp logs, scanned forms and AI extraction logs. The audit trail is always kept.",
            false, ["Notification", "MessageLog", "DocumentExtractionLog", "PaperFormScan"], []),
        new("history", "Imported history",
            "Old invoices and ledger lines imported from a previous system. They never moved stock or money, "
            + "so nothing else changes.", false,
            ["HistoricalSalesInvoice", "HistoricalSalesInvoiceLine", "HistoricalPurchaseInvoice",
             "HistoricalPurchaseInvoiceLine", "HistoricalLedgerEntry"], []),

        // Business verticals.
        new("restaurantorders", "Restaurant orders", "Held, kitchen and table orders.", false,
            ["RestaurantOrder", "RestaurantOrderLine"], ["RestaurantOrder"], AreaRestaurant),
        new("prescriptions", "Pharmacy prescriptions and controlled-drug register",
            "Prescriptions dispensed by the pharmacy and the controlled substance dispensing log.", false,
            ["Prescription", "PrescriptionLine", "ControlledSubstanceDispenseLog"], [], AreaPharmacy),
        new("pharmacistshifts", "Pharmacist duty shifts", "Pharmacist on-duty records.", false,
            ["PharmacistDutyShift"], [], AreaPharmacy),
        new("pharmacysaledetails", "Pharmacy sale details and insurance claims",
            "Patient, doctor and insurance claim details kept with pharmacy sales.", false,
            ["PharmacySaleDetail"], [], AreaPharmacy),
        new("pharmacylogs", "Shortage book and fridge temperatures",
            "Shortage book entries and fridge temperature readings.", false,
            ["ShortageBookEntry", "FridgeTemperatureLog"], [], AreaPharmacy),
        new("tracktrace", "Pack serials and track-and-trace events",
            "Serialised packs received and sold, and the events queued for SFDA RSD / DRAP.", false,
            ["PackSerial", "TrackTraceEvent"], [], AreaPharmacy),
        new("fuelreadings", "Nozzle readings and fuel sales",
            "Nozzle shift readings, fast fuel sales, fuel credit slips and nozzle tests.", false,
            ["NozzleShiftReading", "NozzleCreditSale", "FuelCounterSale", "FuelOwnUse", "NozzleTest",
             "FusionTotalReading", "FusionSale"],
            [], AreaPetrolPump),
        new("tankdips", "Tank dips, receipts and gain/loss",
            "Tank dip readings, dry-out counts, tanker receipts into tanks and booked tank gain/loss.", false,
            ["TankDipReading", "TankReceipt", "TankVariancePosting", "AtgTankReading", "AtgDelivery", "AtgAlarm"],
            [], AreaPetrolPump),
        new("pumpcash", "Cash drops and attendant shortages",
            "Safe drops, bank deposits and attendant short/over entries.", false,
            ["ShiftCashMovement", "AttendantCashEntry", "ShiftSalesmanCash", "ShiftHandover"], [], AreaPetrolPump),
        new("pumpregisters", "Station registers and day sign-offs",
            "Tank cleaning, repairs, licences, incidents and the other station registers, and the owner's day sign-offs.",
            false, ["StationRegisterEntry", "PumpDayApproval", "FuelCoupon", "BankClearing"], [], AreaPetrolPump),
        new("loyalty", "Fuel loyalty points", "Loyalty points earned and redeemed per liter.", false,
            ["LoyaltyTransaction"], [], AreaPetrolPump),
        new("fueltrips", "Fuel distribution trips",
            "Tanker trips, loadings, fuel deliveries and fuel shortage/return records.", false,
            ["FuelTrip", "FuelTripPurchase", "FuelTripLoad", "FuelDelivery", "FuelTripAdjustment"],
            [], AreaFuelDistribution),
        new("clinicvisits", "Clinic visits, tokens and vitals",
            "Patient visits (their bills are sales invoices), queue tokens and vitals.", false,
            ["ClinicVisit", "ClinicVisitLine", "ClinicToken", "ClinicVitals"], [], AreaClinic),
        new("laborders", "Lab orders and results", "Lab orders, samples and test results.", false,
            ["LabOrder", "LabOrderItem"], [], AreaClinic),
        new("clinicprescriptions", "Clinic prescriptions",
            "Prescriptions written by the clinic's doctors.", false,
            ["ClinicPrescription", "ClinicPrescriptionLine"], [], AreaClinic),
        new("doctorsettlements", "Doctor share settlements",
            "Doctor share / commission settlements.", false,
            ["ClinicDoctorSettlement"], [], AreaClinic),
        new("cateringevents", "Catering events and bookings",
            "Booked events, inquiries and their menus. The bills and receipts of an event are sales "
            + "invoices and customer receipts (General).", false,
            ["CateringEvent", "CateringEventDish", "CateringEventCharge", "CateringPayment",
             "CateringIngredientIssue", "CateringEventStaff", "CateringWagePayment",
             "CateringItemIssue", "CateringEventVehicle", "CateringEventCost",
             "CateringChecklistItem"], [], AreaCatering),
        new("attendance", "Attendance", "Employee attendance records.", false,
            ["EmployeeAttendance"], [], AreaStaff),
        new("salaries", "Salary payments", "Salaries paid to employees.", false,
            ["SalaryPayment"], [], AreaStaff),
        new("reviews", "Performance reviews", "Employee performance reviews.", false,
            ["EmployeePerformanceReview"], [], AreaStaff),
        new("loans", "Employee loans", "Loans given to employees and their repayments.", false,
            ["EmployeeLoan", "EmployeeLoanRepayment"], [], AreaStaff),

        new("products", "Products", "Products, their batches and price rules.", true,
            ["Product", "ProductBatch", "PriceRule", "ProductUnitPrice", "ProductUnit", "SalesScheme"],
            ["Product"]),
        new("bom", "Bills of materials", "Recipes / bills of materials that production orders are made from.", true,
            ["BillOfMaterial", "BillOfMaterialLine"], []),
        new("customers", "Customers", "Customers and their notes.", true,
            ["Customer", "CustomerNote"],
            ["Customer"]),
        new("customergroups", "Customer groups and types", "Customer groups and customer types.", true,
            ["CustomerGroup", "CustomerType"], []),
        new("suppliers", "Suppliers", "Suppliers.", true,
            ["Supplier"],
            ["Supplier"]),
        new("suppliergroups", "Supplier groups", "Supplier groups.", true,
            ["SupplierGroup"], []),
        new("paymentterms", "Payment terms", "Credit payment terms (e.g. Net 30).", true,
            ["PaymentTerm"], []),
        new("routes", "Sales routes", "Distribution / salesman routes.", true,
            ["Route"], []),
        new("expensecategories", "Expense categories and recurring expenses",
            "Expense categories and recurring expense templates.", true,
            ["ExpenseCategory", "RecurringExpenseTemplate"], []),
        new("catalog", "Categories and brands",
            "Product categories and brands. Units and tax rates are always kept.", true,
            ["Category", "Brand"],
            ["Category"]),
        new("restauranttables", "Restaurant tables", "Dining tables and their layout.", true,
            ["RestaurantTable"], [], AreaRestaurant),
        new("employees", "Employees", "Employee records.", true,
            ["Employee"], [], AreaStaff),
        new("fuelsetup", "Tanks, pumps and nozzles",
            "Tanks, pumps and nozzles (they belong to fuel products).", true,
            ["Tank", "Pump", "Nozzle"], [], AreaPetrolPump),
        new("dipcharts", "Tank dip charts", "Calibration (mm to liters) charts of the tanks.", true,
            ["TankDipChartEntry"], [], AreaPetrolPump),
        new("fuelprices", "Fuel prices", "Fuel price history.", true,
            ["FuelPrice"], [], AreaPetrolPump),
        new("fleet", "Credit vehicles, drivers and fleet rates",
            "Fleet customers' vehicles, drivers and negotiated per-liter rates.", true,
            ["CreditVehicle", "CreditDriver", "FleetRate"], [], AreaPetrolPump),
        new("tankers", "Fuel tankers",
            "Fuel distribution tankers and their compartments. Their stock locations are kept.", true,
            ["Tanker", "TankerCompartment"], [], AreaFuelDistribution),
        new("druggenerics", "Generic (salt) master",
            "The pharmacy's generic names; products keep their free-text generic name.", true,
            ["DrugGeneric", "DrugInteraction"], [], AreaPharmacy),
        new("pharmacypanels", "Insurance / panel terms",
            "Pharmacy discount and co-pay terms of insurance and panel customers.", true,
            ["PharmacyPanel"], [], AreaPharmacy),
        new("clinicpatients", "Patients", "The clinic's patient register.", true,
            ["ClinicPatient"], [], AreaClinic),
        new("clinicdoctors", "Doctors", "Doctors and their fee/share settings.", true,
            ["ClinicDoctor"], [], AreaClinic),
        new("clinicservices", "Clinic services and panel prices",
            "The service catalogue and panel/insurance price lists.", true,
            ["ClinicServiceItem", "ClinicServicePanelPrice"], [], AreaClinic),
        new("cateringmenus", "Dishes, recipes and menu packages",
            "The caterer's dishes with their recipes and the ready-made menu packages.", true,
            ["CateringDish", "CateringDishIngredient", "CateringPackage", "CateringPackageDish"],
            [], AreaCatering),
        new("cateringresources", "Catering staff, hire items and vehicles",
            "Event staff (cooks, waiters...), crockery / furniture / tents owned, and vehicles.", true,
            ["CateringStaff", "CateringHireItem", "CateringVehicle"], [], AreaCatering),
        new("cateringvenues", "Catering venues", "Own halls, lawns and saved outside venues.", true,
            ["CateringVenue"], [], AreaCatering),
        new("labtests", "Lab tests and panels",
            "The lab test catalogue, reference ranges and test panels.", true,
            ["LabTest", "LabTestRange", "LabPanel", "LabPanelTest"], [], AreaClinic),
    ];

    /// <summary>Tables that no removal group holds: users, roles and permissions, terminals, settings,
    /// the chart of accounts, units, tax rates, warehouses, the numbering sequences, the ZATCA/FBR
    /// settings, the print, report and billing designs, and the audit/backup logs.</summary>
    public static readonly string[] AlwaysKept =
    [
        "User", "Role", "Permission", "Terminal", "SystemSetting", "Currency", "NumberingSequence",
        "AuditLogEntry", "BackupRecord", "Unit", "TaxRate", "Warehouse", "Account",
        "PaperFormTemplate", "ZatcaSettings", "ZatcaChainState", "FbrSettings",
        "TaxComplianceModuleSettings", "OptionalModuleSettings", "PrintDesign", "PrintDesignVersion",
        "ScreenLayout",
        "ReportStudioDesign", "ReportStudioDesignVersion", "BillingDesign", "BillingDesignVersion",
    ];

    /// <summary>
    /// Keys of every group not flagged as master data, in catalogue order. The expression body
    /// builds a new list on each read, so callers never share or change one instance.
    /// </summary>
    public static IReadOnlyList<string> TransactionKeys =>
        Groups.Where(g => !g.IsMasterData).Select(g => g.Key).ToList();

    /// <summary>One removable group. NumberingTypes are the sequences to restart from 1 when the group is
    /// removed.</summary>
    public sealed record Group(string Key, string Title, string Description, bool IsMasterData,
        string[] Entities, string[] NumberingTypes, string Area = AreaGeneral);

    /// <summary>
    /// The context whose model metadata drives table discovery and whose connection runs every
    /// count, update and delete.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Produces the full backup that ResetAsync takes before opening its transaction.
    /// </summary>
    private readonly IBackupService _backup;

    public DataResetService(RetailPosDbContext db, IBackupService backup)
    {
        _db = db;
        _backup = backup;
    }

    /// <summary>
    /// Matches by CLR class name only, skipping owned types and types with no table of their own. A
    /// name in Group.Entities with no matching mapped type adds nothing, so a group can count and
    /// delete fewer tables than it lists.
    /// </summary>
    private IEnumerable<IEntityType> EntityTypesOf(Group g) => _db.Model.GetEntityTypes()
        .Where(e => !e.IsOwned() && e.GetTableName() is not null && g.Entities.Contains(e.ClrType.Name));

    /// <summary>
    /// Returns the first group listing the class name, or null for tables in no group.
    /// WithRequiredGroups and ResetAsync treat such unowned tables differently.
    /// </summary>
    private Group? GroupOf(IEntityType e) => Groups.FirstOrDefault(g => g.Entities.Contains(e.ClrType.Name));

    /// <summary>
    /// Builds one DTO per group in catalogue order, including groups whose tables hold no rows.
    /// </summary>
    public async Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default)
    {
        var result = new List<DataResetGroupDto>();
        foreach (var g in Groups)
        {
            // The group's count is the sum of one COUNT(*) query per mapped table, run one after
            // another. Raw SQL applies no global query filters, so rows those filters hide are
            // counted too.
            var count = 0;
            foreach (var e in EntityTypesOf(g))
                count += await CountAsync(e, ct);
            result.Add(new DataResetGroupDto(g.Key, g.Title, g.Description, count, g.IsMasterData, g.Area));
        }
        return result;
    }

    public IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys)
    {
        // Unknown keys are dropped silently and duplicates collapse in the set. An empty or
        // all-unknown input yields an empty result, which ResetAsync rejects.
        var all = new HashSet<string>(keys.Where(k => Groups.Any(g => g.Key == k)));

        // Expand with dependents: a group whose table has a required foreign key into a removed table
        // (SalesInvoiceLine -> ProductBatch) must be cleared too. Iterate because dependents have
        // dependents of their own.
        bool changed = true;
        // Fixed-point loop: it repeats until a full pass adds no group. For example, if
        // SalesInvoiceLine holds a required key into ProductBatch, choosing "products" adds
        // "sales". A later pass then checks the tables "sales" brings in.
        while (changed)
        {
            changed = false;
            // Recomputed each pass so foreign keys into tables of newly added groups are examined
            // too.
            var removedTypes = DeletedTypes(all);
            foreach (var fk in removedTypes.SelectMany(t => t.GetReferencingForeignKeys()))
            {
                var from = fk.DeclaringEntityType;
                // References among tables already being removed need no action, since both ends
                // go.
                if (removedTypes.Contains(from)) continue;
                var fromGroup = GroupOf(from);
                // Only required keys force a group in; optional keys are set to NULL later by
                // ResetAsync. A referencing table in no group cannot be added here, and ResetAsync
                // later throws for it if its key is required.
                if (fromGroup is null || !fk.IsRequired) continue;
                if (all.Add(fromGroup.Key)) changed = true;
            }
        }

        // Returns keys in catalogue order rather than input order. ResetAsync passes this list on
        // to the numbering step and writes it into the audit row.
        return Groups.Select(g => g.Key).Where(all.Contains).ToList();
    }

    /// <summary>
    /// Resolves keys to the set of mapped tables they cover. Reference equality on IEntityType
    /// works here because all come from the same model instance.
    /// </summary>
    private HashSet<IEntityType> DeletedTypes(IEnumerable<string> keys) => Groups
        .Where(g => keys.Contains(g.Key))
        .SelectMany(EntityTypesOf)
        .ToHashSet<IEntityType>();

    public async Task<string?> GetBlockReasonAsync(IEnumerable<string> keys, CancellationToken ct = default)
    {
        // Expands first so sales pulled in by a dependency are checked the same as sales chosen
        // directly.
        var selected = WithRequiredGroups(keys);
        // Only the sales group holds the ZATCA and FBR submission tables, so any other selection
        // cannot be blocked.
        if (!selected.Contains("sales")) return null;

        // Deleting invoice rows is not a cancellation: invoices already issued to ZATCA in production or
        // reported to FBR live must stay. So refuse instead of emptying the table.
        var zatca = await _db.ZatcaSettings.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(ct);
        // Blocks only when the ZATCA environment reads "production" in any letter case and at
        // least one invoice or credit-note submission carries signed XML. Sandbox submissions or
        // unsigned rows alone do not block. Only the first settings row returned is looked at.
        if (zatca is not null && string.Equals(zatca.Environment, "production", StringComparison.OrdinalIgnoreCase)
            && (await _db.ZatcaInvoiceSubmissions.IgnoreQueryFilters().AnyAsync(s => s.SignedXml != null, ct)
                || await _db.ZatcaCreditNoteSubmissions.IgnoreQueryFilters().AnyAsync(s => s.SignedXml != null, ct)))
            return "Invoices of this shop were already issued to ZATCA in production. They cannot be deleted. "
                + "Train in the ZATCA sandbox before going live.";

        // Query filters are bypassed here as for ZATCA, so filtered-out submission rows still
        // count.
        var fbr = await _db.FbrSettings.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(ct);
        // FBR blocks only when settings exist, sandbox mode is off, and some submission has an FBR
        // invoice number. With no settings row the check passes.
        if (fbr is not null && !fbr.IsSandbox
            && await _db.FbrInvoiceSubmissions.IgnoreQueryFilters().AnyAsync(s => s.FbrInvoiceNumber != null, ct))
            return "Invoices of this shop were already reported to FBR live. They cannot be deleted. "
                + "Train with FBR in sandbox mode before going live.";

        // A null result means the reset may go ahead.
        return null;
    }

    /// <summary>
    /// Returns the backup path, the final group list and the number of rows deleted. Any exception
    /// leaves the database as it was, though the backup file remains.
    /// </summary>
    public async Task<DataResetResultDto> ResetAsync(IReadOnlyCollection<string> keys, int userId, string password,
        string backupFolder, CancellationToken ct = default)
    {
        // The password is checked again on every call; a signed-in session alone is not enough.
        if (!await AuthService.IsTechnicianAsync(_db, userId, password, ct))
            throw new UnauthorizedAccessException("Only the technician account can remove data, and its password must be entered again.");

        // The expanded list drives everything below: blocking, tables deleted, side updates,
        // numbering and the audit record.
        var all = WithRequiredGroups(keys);
        // Reached when every supplied key was unknown or none were given.
        if (all.Count == 0) throw new InvalidOperationException("Choose what to remove first.");

        // Expanding an already expanded list returns the same list, so this check sees exactly the
        // groups that will be removed.
        var blocked = await GetBlockReasonAsync(all, ct);
        if (blocked is not null) throw new InvalidOperationException(blocked);

        // Full backup first: if it fails, nothing has been changed.
        var backup = await _backup.BackupNowAsync(backupFolder, ct);

        // Computed after the backup, so it has no bearing on what the backup contains.
        var deleted = DeletedTypes(all);

        // Counts only rows removed by DELETE statements; the UPDATEs that null references or reset
        // values are not included.
        var removed = 0;
        // Quotes identifiers in the provider's syntax for the raw SQL built below.
        var sql = _db.GetService<ISqlGenerationHelper>();
        // Everything from here to the commit succeeds or fails as one unit.
        var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Surviving tables must not keep pointing at the rows that are going.
            foreach (var e in deleted)
                foreach (var fk in e.GetReferencingForeignKeys())
                {
                    // The referencing table; when it is also being removed its rows vanish anyway.
                    var parent = fk.DeclaringEntityType;
                    if (deleted.Contains(parent)) continue;
                    // Can only happen for a table in no group, since WithRequiredGroups has
                    // already pulled in every group with a required reference. Throwing before any
                    // change means the rollback undoes nothing.
                    if (fk.IsRequired)
                        throw new InvalidOperationException($"{parent.ClrType.Name} must point at {e.ClrType.Name}, which would be removed. Nothing was changed.");
                    // Column names are looked up for this exact table because a property's column
                    // name can differ between tables it is mapped to.
                    var table = StoreObjectIdentifier.Table(parent.GetTableName()!, parent.GetSchema());
                    // A composite key sets every one of its columns to NULL, e.g. "ColA = NULL,
                    // ColB = NULL".
                    var sets = string.Join(", ", fk.Properties.Select(p => $"{sql.DelimitIdentifier(p.GetColumnName(table))} = NULL"));
                    // No WHERE clause is needed: the referenced table is emptied entirely, so
                    // every non-null value in these columns would otherwise point at a missing
                    // row.
                    await _db.Database.ExecuteSqlRawAsync($"UPDATE {Table(parent, sql)} SET {sets}", ct);
                }

            // Dependent tables are removed before the parents they point at.
            foreach (var e in DeleteOrder(deleted))
                removed += await _db.Database.ExecuteSqlRawAsync($"DELETE FROM {Table(e, sql)}", ct);

            // Raw SQL bypasses the change tracker, so any tracked entity is now stale. Clearing
            // stops the SaveChangesAsync below from writing anything but the audit row.
            _db.ChangeTracker.Clear();

            // Stock ledger rows are removed, so the quantity a batch holds must not survive either.
            if (all.Contains("stock") && !all.Contains("products"))
                await _db.ProductBatches.IgnoreQueryFilters()
                    .ExecuteUpdateAsync(u => u.SetProperty(b => b.QuantityOnHandBaseUnit, 0m), ct);

            // Sales removal also resets values that sales built up outside the removed tables.
            if (all.Contains("sales"))
            {
                // Earned loyalty points are part of the removed sales.
                if (!all.Contains("customers"))
                    await _db.Customers.IgnoreQueryFilters()
                        .ExecuteUpdateAsync(u => u.SetProperty(c => c.LoyaltyPoints, 0), ct);

                // The ZATCA invoice chain starts over with the removed sales.
                await _db.ZatcaChainStates.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
            }

            // Restaurant tables follow the orders that were seated on them.
            if (all.Contains("sales") || all.Contains("restaurantorders"))
                await _db.RestaurantTables.IgnoreQueryFilters()
                    .ExecuteUpdateAsync(u => u.SetProperty(t => t.Status, RestaurantTableStatus.Available), ct);

            // The numbering of the removed documents restarts at 1.
            var numbering = Groups.Where(g => all.Contains(g.Key)).SelectMany(g => g.NumberingTypes).ToList();
            // An empty list would match nothing, so the update is skipped entirely.
            if (numbering.Count > 0)
                await _db.NumberingSequences.IgnoreQueryFilters()
                    .Where(n => numbering.Contains(n.EntityType))
                    .ExecuteUpdateAsync(u => u.SetProperty(n => n.NextSequence, 1).SetProperty(n => n.CurrentPeriodKey, (string?)null), ct);

            // This audit row is written onto the reset database, so the removal is never unrecorded.
            _db.AuditLogEntries.Add(new AuditLogEntry
            {
                UserId = userId > 0 ? userId : null,
                Module = "Technician",
                Action = AuditAction.Delete,
                RecordType = "DataReset",
                NewValuesJson = System.Text.Json.JsonSerializer.Serialize(new { Groups = all, Records = removed, Backup = backup.FilePath }),
                Timestamp = DateTime.UtcNow,
            });
            // Saves only the audit row, inside the same transaction as the deletions, so both
            // commit or neither does.
            await _db.SaveChangesAsync(ct);

            // Only after this call do the deletes, resets and the audit row become durable
            // together.
            await transaction.CommitAsync(ct);
            // The file path lets the caller point the technician at the backup just taken.
            return new DataResetResultDto(backup.FilePath, all, removed);
        }
        finally
        {
            // Disposal without a commit rolls the transaction back, which is how any exception
            // above leaves the data as it was.
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs one COUNT(*) over the table and ignores any filters the model defines.
    /// </summary>
    private async Task<int> CountAsync(IEntityType e, CancellationToken ct)
    {
        var sql = _db.GetService<ISqlGenerationHelper>();
        // The column is aliased Value because EF Core's SqlQueryRaw for a scalar type reads a
        // column with that name.
        return await _db.Database.SqlQueryRaw<int>($"SELECT COUNT(*) AS {sql.DelimitIdentifier("Value")} FROM {Table(e, sql)}").SingleAsync(ct);
    }

    /// <summary>
    /// Produces the quoted name, schema-qualified when the entity has a schema, for example a
    /// schema "pos" and table "Sales" become a single delimited pair.
    /// </summary>
    private static string Table(IEntityType e, ISqlGenerationHelper sql) => sql.DelimitIdentifier(e.GetTableName()!, e.GetSchema());

    /// <summary>Orders tables so each is removed before the tables it references. A circular reference
    /// between tables that are all being removed is rejected rather than removed in an order that
    /// makes the database fail part way through.</summary>
    private static List<IEntityType> DeleteOrder(HashSet<IEntityType> deleted)
    {
        // Tables in deletion order; pending holds those not yet placed.
        var order = new List<IEntityType>();
        var pending = deleted.ToHashSet();
        // Each pass places every table that no other pending table still references. For a
        // SalesInvoice referenced by SalesInvoiceLine, the first pass places the line table and
        // the second the invoice. Order within one pass follows set enumeration.
        while (pending.Count > 0)
        {
            // A table's references to itself are ignored, because a single DELETE removes all of
            // its rows at once.
            var ready = pending
                .Where(p => !p.GetReferencingForeignKeys().Any(fk => !ReferenceEquals(fk.DeclaringEntityType, p) && pending.Contains(fk.DeclaringEntityType)))
                .ToList();
            // No ready table means the pending tables reference each other in a cycle. The
            // exception is thrown inside ResetAsync's transaction, so the earlier NULL updates
            // roll back.
            if (ready.Count == 0)
                throw new InvalidOperationException("The tables to remove point at each other in a circle: " + string.Join(", ", pending.Select(t => t.ClrType.Name)));
            order.AddRange(ready);
            // Removes the placed tables so the tables they referenced can become ready on the next
            // pass.
            pending.ExceptWith(ready);
        }
        // Every table in the input appears exactly once, children before the parents they
        // reference.
        return order;
    }
}
