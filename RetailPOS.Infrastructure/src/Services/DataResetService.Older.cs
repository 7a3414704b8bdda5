using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Removes chosen groups of data. Only the technician account may do it. The tables
/// of each group are read off the model of the context, and the foreign keys between
/// them decide which groups have to be removed together and in which order the
/// tables are emptied. A backup is taken first and the removal is written to the
/// audit trail.
/// </summary>
public class DataResetService : IDataResetService
{
    private readonly RetailPosDbContext _db;
    private readonly IBackupService _backup;

    public DataResetService(RetailPosDbContext db, IBackupService backup)
    {
        _db = db;
        _backup = backup;
    }

    /// <summary>
    /// One group of data that can be removed: the entity types whose tables are
    /// emptied, whether it is master data, and which numbering sequences start again
    /// at one once it is removed.
    /// </summary>
    public sealed record Group(
        string Key,
        string Title,
        string Description,
        bool IsMasterData,
        string[] Entities,
        string[] NumberingTypes);

    public static readonly Group[] Groups =
    {
        new Group("sales", "Sales, returns and customer payments",
            "Sales invoices, quotations, returns, customer receipts, customer bills, held/restaurant orders, deliveries, prescriptions and their ZATCA/FBR records.",
            false,
            new[]
            {
                "SalesInvoice", "SalesInvoiceLine", "SalesInvoicePayment", "Quotation", "QuotationLine",
                "SalesReturn", "SalesReturnLine", "CustomerPayment", "RestaurantOrder", "RestaurantOrderLine",
                "BookedOrder", "BookedOrderLine", "Delivery", "DeliveryLocationPing", "ZatcaInvoiceSubmission",
                "ZatcaCreditNoteSubmission", "FbrInvoiceSubmission", "Prescription", "PrescriptionLine",
                "ControlledSubstanceDispenseLog", "RecoveryActivity", "CustomerBill"
            },
            new[] { "SalesInvoice", "SalesReturn", "CustomerPaymentReceipt", "RestaurantOrder", "CustomerBill" }),
        new Group("purchases", "Purchases, returns and supplier payments",
            "Purchase orders, purchase invoices, purchase returns and supplier payments.",
            false,
            new[]
            {
                "PurchaseOrder", "PurchaseOrderLine", "PurchaseInvoice", "PurchaseInvoiceLine",
                "PurchaseInvoicePayment", "PurchaseReturn", "PurchaseReturnLine", "SupplierPayment"
            },
            new[] { "PurchaseInvoice", "PurchaseOrder", "PurchaseReturn", "SupplierPaymentVoucher" }),
        new Group("stock", "Stock movements (stock becomes zero)",
            "The stock ledger, adjustments, counts, transfers and production orders. Every product's stock becomes zero.",
            false,
            new[]
            {
                "StockLedgerEntry", "StockTransfer", "StockTransferLine", "StockCount", "StockCountLine",
                "StockAdjustment", "StockAdjustmentLine", "ProductionOrder", "ProductionOrderLine"
            },
            new[] { "StockAdjustment", "StockCount", "StockTransfer", "ProductionOrder" }),
        new Group("accounting", "Expenses and accounting entries",
            "Expenses, journal vouchers and closed accounting periods. The chart of accounts is kept.",
            false,
            new[] { "Expense", "JournalEntry", "JournalEntryLine", "AccountingPeriod" },
            new[] { "JournalVoucher" }),
        new Group("shifts", "Shifts and cash sessions",
            "Opened/closed till shifts and pharmacist duty shifts.",
            false,
            new[] { "ShiftSession", "ShiftSessionNote", "PharmacistDutyShift" },
            Array.Empty<string>()),
        new Group("fuel", "Fuel station readings",
            "Nozzle readings, fuel credit sales, dip readings, tank receipts, nozzle tests, cash drops/deposits and attendant shortages. Tanks, pumps and prices are kept.",
            false,
            new[]
            {
                "NozzleShiftReading", "NozzleCreditSale", "TankDipReading", "TankReceipt", "NozzleTest",
                "ShiftCashMovement", "AttendantCashEntry", "FuelCounterSale", "TankVariancePosting",
                "LoyaltyTransaction"
            },
            Array.Empty<string>()),
        new Group("fueltrips", "Fuel distribution trips",
            "Tanker trips, loadings, fuel deliveries and fuel shortage/return records. Tankers are kept.",
            false,
            new[] { "FuelTrip", "FuelTripLoad", "FuelDelivery", "FuelTripAdjustment" },
            Array.Empty<string>()),
        new Group("payroll", "Attendance, salaries and loans",
            "Attendance, salary payments, performance reviews and employee loans.",
            false,
            new[]
            {
                "EmployeeAttendance", "SalaryPayment", "EmployeePerformanceReview", "EmployeeLoan",
                "EmployeeLoanRepayment"
            },
            Array.Empty<string>()),
        new Group("logs", "Notifications, message logs and scans",
            "Notifications, SMS/WhatsApp logs, scanned forms and AI extraction logs. The audit trail is always kept.",
            false,
            new[] { "Notification", "MessageLog", "DocumentExtractionLog", "PaperFormScan" },
            Array.Empty<string>()),
        new Group("history", "Imported history",
            "Old invoices and ledger lines imported from a previous system. They never moved stock or money, so nothing else changes.",
            false,
            new[]
            {
                "HistoricalSalesInvoice", "HistoricalSalesInvoiceLine", "HistoricalPurchaseInvoice",
                "HistoricalPurchaseInvoiceLine", "HistoricalLedgerEntry"
            },
            Array.Empty<string>()),
        new Group("products", "Products",
            "Products, their batches, price rules and bills of materials.",
            true,
            new[] { "Product", "ProductBatch", "PriceRule", "BillOfMaterial", "BillOfMaterialLine" },
            new[] { "Product" }),
        new Group("customers", "Customers",
            "Customers, their notes and fuel credit vehicles/drivers.",
            true,
            new[] { "Customer", "CustomerNote", "CreditVehicle", "CreditDriver", "FleetRate" },
            new[] { "Customer" }),
        new Group("suppliers", "Suppliers",
            "Suppliers.",
            true,
            new[] { "Supplier" },
            new[] { "Supplier" }),
        new Group("employees", "Employees",
            "Employee records.",
            true,
            new[] { "Employee" },
            Array.Empty<string>()),
        new Group("fuelsetup", "Fuel station setup",
            "Tanks, pumps, nozzles, dip charts and fuel prices (they belong to fuel products).",
            true,
            new[] { "Tank", "Pump", "Nozzle", "TankDipChartEntry", "FuelPrice" },
            Array.Empty<string>()),
        new Group("tankers", "Fuel tankers",
            "Fuel distribution tankers and their compartments. Their stock locations are kept.",
            true,
            new[] { "Tanker", "TankerCompartment" },
            Array.Empty<string>()),
        new Group("catalog", "Categories and brands",
            "Product categories and brands. Units and tax rates are always kept.",
            true,
            new[] { "Category", "Brand" },
            new[] { "Category" })
    };

    /// <summary>
    /// The keys of the groups that hold transactions rather than master data.
    /// </summary>
    public static IReadOnlyList<string> TransactionKeys => Groups
        .Where(g => !g.IsMasterData).Select(g => g.Key).ToList();

    public async Task<IReadOnlyList<DataResetGroupDto>> GetGroupsAsync(CancellationToken ct = default)
    {
        var result = new List<DataResetGroupDto>();
        foreach (var group in Groups)
        {
            // Row counts are summed per group. An entity name with no mapped table matches nothing
            // and adds zero.
            var total = 0;
            foreach (var e in EntityTypesOf(group))
                total += await CountAsync(e, ct);

            result.Add(new DataResetGroupDto(group.Key, group.Title, group.Description, total, group.IsMasterData));
        }
        return result;
    }

    // The mapped, non-owned entity types whose names the group lists.
    private IEnumerable<IEntityType> EntityTypesOf(Group g) =>
        _db.Model.GetEntityTypes()
            .Where(e => !e.IsOwned() && e.GetTableName() != null
                && g.Entities.Contains(e.ClrType.Name));

    // The group that lists the entity type, if any.
    private Group? GroupOf(IEntityType e) => Groups.FirstOrDefault(g => g.Entities.Contains(e.ClrType.Name));

    /// <summary>
    /// The keys asked for plus every group holding a table with a required foreign
    /// key into a table that would be removed, repeated until nothing more is added.
    /// Returned in the order of <see cref="Groups"/>.
    /// </summary>
    public IReadOnlyList<string> WithRequiredGroups(IEnumerable<string> keys)
    {
        // Duplicate keys collapse in the set.
        var chosen = new HashSet<string>(keys.Where(k => Groups.Any(g => g.Key == k)));

        bool added = true;
        while (added)
        {
            added = false;

            // Only references from tables that stay behind matter.
            var deleted = DeletedTypes(chosen);
            // DeletedTypes is recomputed on each pass because every group added brings new tables,
            // whose incoming references may pull in further groups.
            foreach (var referencing in deleted.SelectMany(d => d.GetReferencingForeignKeys()))
            {
                var source = referencing.DeclaringEntityType;
                // A reference between two tables that are both removed is handled by DeleteOrder,
                // so it never forces another group in.
                if (deleted.Contains(source))
                    continue;

                var need = GroupOf(source);
                // Optional references are not followed here; ResetAsync sets them to NULL instead.
                // The Add result is checked, so a group already chosen does not keep the loop
                // running.
                if (need is not null && referencing.IsRequired && chosen.Add(need.Key))
                    added = true;
            }
        }

        // Keys that match no group were dropped when the set was built, so an unknown key never
        // reaches the result, and an empty or unknown request gives an empty list.
        return Groups.Select(g => g.Key).Where(chosen.Contains).ToList();
    }

    /// <summary>
    /// The entity types of the groups asked for.
    /// </summary>
    private HashSet<IEntityType> DeletedTypes(IEnumerable<string> keys) =>
        Groups.Where(g => keys.Contains(g.Key)).SelectMany(EntityTypesOf).ToHashSet();

    /// <summary>
    /// Why the keys chosen cannot be removed, or null when they can. Sales cannot be
    /// removed once invoices were issued to ZATCA in production or reported to FBR live.
    /// </summary>
    public async Task<string?> GetBlockReasonAsync(
        IEnumerable<string> keys, CancellationToken ct = default)
    {
        var chosen = WithRequiredGroups(keys);

        // The ZATCA check is skipped unless sales is chosen, so other resets never touch the tax
        // settings.
        if (chosen.Contains("sales") && await BlockedSalesAsync(ct))
            return "Invoices of this shop were already issued to ZATCA in production. "
                + "They cannot be deleted. Train in the ZATCA sandbox before going live.";

        if (chosen.Contains("sales") && await BlockedFbrSalesAsync(ct))
            return "Invoices of this shop were already reported to FBR live. "
                + "They cannot be deleted. Train with FBR in sandbox mode before going live.";

        return null;
    }

    public async Task<DataResetResultDto> ResetAsync(
        IReadOnlyCollection<string> keys, int userId, string password,
        string backupFolder, CancellationToken ct = default)
    {
        // Authorization is checked before any read, so a wrong password never triggers a backup.
        if (!await AuthService.IsTechnicianAsync(_db, userId, password, ct))
            throw new UnauthorizedAccessException(
                "Only the technician account can remove data, and its password must be entered again.");

        // The required groups are added before the block check and the count check, so a request
        // for purchases that pulls in sales is still refused once sales are blocked.
        var all = WithRequiredGroups(keys);
        if (all.Count == 0)
            throw new InvalidOperationException("Choose what to remove first.");

        // GetBlockReasonAsync runs WithRequiredGroups again on a set that is already closed, which
        // gives the same set.
        var blocked = await GetBlockReasonAsync(all, ct);
        if (blocked is not null)
            throw new InvalidOperationException(blocked);

        // A backup of the data as it stands, taken before anything is removed.
        var backup = await _backup.BackupNowAsync(backupFolder, ct);

        var types = DeletedTypes(all);
        var sql = _db.GetService<ISqlGenerationHelper>();
        var removed = 0;

        // All changes from here on, including the audit entry, commit together. Any exception
        // rolls them all back because the transaction is disposed without a commit. The backup
        // taken above is outside the transaction.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Every foreign key from a table that stays into a table being removed is
        // cleared first. A required one cannot be cleared, so the reset stops.
        foreach (var entityType in types)
        {
            foreach (var foreignKey in entityType.GetReferencingForeignKeys())
            {
                var source = foreignKey.DeclaringEntityType;
                if (types.Contains(source))
                    continue;

                // WithRequiredGroups has already added every group with a required reference into
                // a removed table. This check stops the reset if one still slips through, and it
                // runs before any row has changed.
                if (foreignKey.IsRequired)
                    throw new InvalidOperationException($"{source.ClrType.Name} must point at "
                        + $"{entityType.ClrType.Name}, which would be removed. Nothing was changed.");

                // Column names are resolved against the table of the referencing type, so a
                // property whose column name differs from its property name gets the right column.
                var table = StoreObjectIdentifier.Table(source.GetTableName()!, source.GetSchema());
                var columns = string.Join(", ", foreignKey.Properties
                    .Select(p => sql.DelimitIdentifier(p.GetColumnName(table)) + " = NULL"));
                // Every row of the referencing table is cleared, not only the rows that point at
                // removed data. Since the whole target table is emptied, every non-null value in
                // that column points at a row that is going away.
                await _db.Database.ExecuteSqlRawAsync(
                    $"UPDATE {Table(source, sql)} SET {columns}", ct);
            }
        }

        // Dependents first, so no table is emptied while another one still points at it.
        foreach (var entityType in DeleteOrder(types))
            removed += await _db.Database.ExecuteSqlRawAsync(
                $"DELETE FROM {Table(entityType, sql)}", ct);

        // The bulk UPDATE and DELETE statements bypass the change tracker, so any entities it
        // still holds are stale; clearing it keeps the audit entry saved below from writing them
        // back.
        _db.ChangeTracker.Clear();

        // Without its movements, every batch that is kept holds no stock.
        if (all.Contains("stock") && !all.Contains("products"))
            await _db.ProductBatches.IgnoreQueryFilters()
                .ExecuteUpdateAsync(u => u.SetProperty(b => b.QuantityOnHandBaseUnit, 0m), ct);

        // Customers that are kept lose the loyalty points their sales earned.
        if (all.Contains("sales") && !all.Contains("customers"))
            await _db.Customers.IgnoreQueryFilters()
                .ExecuteUpdateAsync(u => u.SetProperty(c => c.LoyaltyPoints, 0), ct);

        // The ZATCA invoice chain starts again with the next sale.
        if (all.Contains("sales"))
            await _db.ZatcaChainStates.IgnoreQueryFilters().ExecuteDeleteAsync(ct);

        // No restaurant table is left occupied by an order that is gone.
        if (all.Contains("sales"))
            await _db.RestaurantTables.IgnoreQueryFilters()
                .ExecuteUpdateAsync(u => u.SetProperty(t => t.Status,
                    Domain.Enums.RestaurantTableStatus.Available), ct);

        // The document numbers of the removed groups start again at one.
        var numbering = Groups
            .Where(g => all.Contains(g.Key))
            .SelectMany(g => g.NumberingTypes)
            .ToList();
        // With no numbering types, the update is skipped so that no Contains query runs on an
        // empty list.
        if (numbering.Count > 0)
            await _db.NumberingSequences.IgnoreQueryFilters()
                .Where(n => numbering.Contains(n.EntityType))
                .ExecuteUpdateAsync(u => u
                    .SetProperty(n => n.NextSequence, 1)
                    .SetProperty(n => n.CurrentPeriodKey, (string?)null), ct);

        _db.AuditLogEntries.Add(new AuditLogEntry
        {
            UserId = userId > 0 ? userId : null,
            Module = "Technician",
            Action = Domain.Enums.AuditAction.Delete,
            RecordType = "DataReset",
            NewValuesJson = JsonSerializer.Serialize(new
            {
                groups = all,
                rowsRemoved = removed,
                backupPath = backup.FilePath
            }),
            Timestamp = DateTime.UtcNow
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return new DataResetResultDto(backup.FilePath, all, removed);
    }

    // ZATCA is in production and a signed invoice or credit note was submitted.
    private async Task<bool> BlockedSalesAsync(CancellationToken ct)
    {
        var settings = await _db.ZatcaSettings.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(ct);
        // A missing settings row, or any environment other than "production" (compared
        // case-insensitively), never blocks the reset.
        if (settings is null || !string.Equals(settings.Environment, "production",
                StringComparison.OrdinalIgnoreCase))
            return false;

        // Only submissions that were actually signed count. Rows with no signed XML do not block.
        if (await _db.ZatcaInvoiceSubmissions.IgnoreQueryFilters()
                .AnyAsync(s => s.SignedXml != null, ct))
            return true;

        return await _db.ZatcaCreditNoteSubmissions.IgnoreQueryFilters()
            .AnyAsync(s => s.SignedXml != null, ct);
    }

    // FBR is not in sandbox mode and an invoice received an FBR invoice number.
    private async Task<bool> BlockedFbrSalesAsync(CancellationToken ct)
    {
        var settings = await _db.FbrSettings.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(ct);
        // A missing settings row, or sandbox mode, never blocks the reset.
        if (settings is null || settings.IsSandbox)
            return false;

        // Only an invoice that FBR assigned a number to counts as reported.
        return await _db.FbrInvoiceSubmissions.IgnoreQueryFilters()
            .AnyAsync(s => s.FbrInvoiceNumber != null, ct);
    }

    private static string Table(IEntityType e, ISqlGenerationHelper sql) =>
        sql.DelimitIdentifier(e.GetTableName()!, e.GetSchema());

    /// <summary>
    /// The order the tables are emptied in, worked out from the relationships: a table
    /// goes only once no other table still waiting points at it. A table pointing at
    /// itself does not hold itself up.
    /// </summary>
    private static List<IEntityType> DeleteOrder(HashSet<IEntityType> types)
    {
        var order = new List<IEntityType>();
        var pending = new HashSet<IEntityType>(types);

        while (pending.Count > 0)
        {
            // A table is ready when no other pending table has a foreign key into it. A
            // self-reference is ignored, so a table whose rows point at each other is emptied in
            // one DELETE.
            var ready = pending
                .Where(t => !t.GetReferencingForeignKeys().Any(fk =>
                    fk.DeclaringEntityType != t
                    && pending.Contains(fk.DeclaringEntityType)))
                .ToList();

            // With no ready table left, the remaining tables reference each other in a loop, and
            // no order of single-table deletes would satisfy every foreign key.
            if (ready.Count == 0)
                throw new InvalidOperationException("The tables to remove point at each other in a circle: "
                    + string.Join(", ", pending.Select(t => t.ClrType.Name)));

            order.AddRange(ready);
            pending.ExceptWith(ready);
        }

        return order;
    }

    // The number of rows in the table of the entity type.
    private async Task<int> CountAsync(IEntityType e, CancellationToken ct)
    {
        var sql = _db.GetService<ISqlGenerationHelper>();
        return await _db.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS " + sql.DelimitIdentifier("Value")
                + " FROM " + Table(e, sql))
            .SingleAsync(ct);
    }

    /// <summary>
    /// The entity types no group removes.
    /// </summary>
    public static readonly string[] AlwaysKept =
    {
        "User", "Role", "Permission", "Terminal", "SystemSetting", "Currency",
        "NumberingSequence", "AuditLogEntry", "BackupRecord", "Unit", "TaxRate",
        "Warehouse", "Account", "ExpenseCategory", "RecurringExpenseTemplate",
        "CustomerGroup", "CustomerType", "SupplierGroup", "PaymentTerm", "Route",
        "RestaurantTable", "PaperFormTemplate", "ZatcaSettings", "ZatcaChainState",
        "FbrSettings", "TaxComplianceModuleSettings", "OptionalModuleSettings",
        "PrintDesign", "PrintDesignVersion", "ScreenLayout", "ReportStudioDesign",
        "ReportStudioDesignVersion", "BillingDesign", "BillingDesignVersion"
    };
}
