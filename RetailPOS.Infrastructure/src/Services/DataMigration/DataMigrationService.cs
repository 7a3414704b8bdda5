/*
 * Serves spreadsheet migration and the browsing and deletion of imported historical records. Each
 * call builds a fresh set of migration modules and picks one by key. Download calls ask that
 * module for columns and rows and turn them into a workbook. Upload calls load the workbook into a
 * table and let the module analyze it into a plan; Preview only reports the plan, while Commit
 * runs each actionable item against the shared DbContext and clears its change tracker after every
 * row. The historical query methods read the imported invoice and ledger tables directly, with no
 * tracking, and the batch delete removes a whole import batch in one save.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>The application side of spreadsheet data migration — a thin orchestrator
/// over the <see cref="MigrationModule"/> set:
/// the download path builds the chosen module's workbook (the template or the existing records);
/// the upload paths run the uploaded workbook through
/// <see cref="MigrationTable"/> → <see cref="MigrationModule.AnalyzeAsync"/> and then either
/// report (Preview) or apply the actionable rows (Commit), in transactions of
/// <see cref="BulkSlice"/> rows where the module applies in bulk.
/// </summary>
public class DataMigrationService : IDataMigrationService
{
    /// <summary>Rows per transaction for the modules that apply in bulk; the other modules
    /// apply each row on its own.</summary>
    private const int BulkSlice = 200;

    /// <summary>
    /// The same context is handed to every module through _services, so the tracker clears and
    /// transactions opened here also cover the modules' writes.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly MigrationServices _services;

    public DataMigrationService(RetailPosDbContext db,
        ICategoryService categories, IBrandService brands, IProductService products,
        ICustomerService customers, ISupplierService suppliers, IUnitService units)
    {
        _db = db;
        // Bundles the context and the domain services into one object that each module receives.
        _services = new MigrationServices(db, categories, brands, products, customers, suppliers, units);
    }

    /// <summary>
    /// Yields new module instances on every call, so no module state survives between requests. The
    /// invoice-history module appears twice, once for sales and once for purchases, set apart only
    /// by its flag.
    /// </summary>
    private IEnumerable<MigrationModule> All()
    {
        yield return new CategoryMigration(_services);
        yield return new BrandMigration(_services);
        yield return new ProductMigration(_services);
        yield return new ProductPackMigration(_services);
        yield return new CustomerMigration(_services);
        yield return new SupplierMigration(_services);
        yield return new OpeningBalanceMigration(_services);
        yield return new LedgerHistoryMigration(_services);
        yield return new InvoiceHistoryMigration(_services, sales: true);
        yield return new InvoiceHistoryMigration(_services, sales: false);
    }

    /// <summary>
    /// The first module whose Key matches wins, and an unknown key throws ArgumentException rather
    /// than returning null.
    /// </summary>
    private MigrationModule Module(string key) =>
        All().FirstOrDefault(m => m.Key == key)
        ?? throw new ArgumentException($"Unknown module \"{key}\".", nameof(key));

    /// <summary>
    /// Sorted by each module's Order rather than the yield order above, so the client's list
    /// follows Order.
    /// </summary>
    public IReadOnlyList<MigrationModuleDto> GetModules() =>
        All().OrderBy(m => m.Order).Select(m => new MigrationModuleDto(m.Key, m.Order, m.Title,
            m.Description, m.SupportsUpdate, m.AllowUnmatchedLabel, m.IsHistorical, m.HasDateFilter,
            m.Columns.Select(c => new MigrationColumnDto(c.Name, c.Required, c.Description, c.ExportOnly)).ToList())).ToList();

    public byte[] BuildTemplate(string module)
    {
        var m = Module(module);
        // The template is the module's own sample rows under its columns, so a blank download
        // already shows the expected layout.
        return MigrationWorkbook.Data(m.Title, m.Columns, m.SampleRows, m.Description);
    }

    public async Task<byte[]> ExportAsync(string module, DateTime? from, DateTime? to,
        CancellationToken ct = default)
    {
        var m = Module(module);
        // The date range is passed to the module unchanged; how a null bound is treated is up to
        // the module's ExportAsync.
        return MigrationWorkbook.Data(m.Title, m.Columns, await m.ExportAsync(from, to, ct),
            m.Description);
    }

    public async Task<MigrationPreviewDto> PreviewAsync(string module, string fileName, byte[] content,
        MigrationOptionsDto options, CancellationToken ct = default)
    {
        var m = Module(module);
        var table = MigrationTable.Load(fileName, content, m.Columns);
        // A file-level problem stops the preview before any analysis, and the preview then carries
        // an empty row list.
        if (table.FileProblems.Count > 0)
            return new MigrationPreviewDto(module, table.FileProblems, table.IgnoredColumns, []);

        var plan = await m.AnalyzeAsync(table, options, ct);
        var rows = plan.Select(i => new MigrationPreviewRowDto(i.Row, i.Status, ActionOf(i),
            i.Key, i.Description, i.Message)).ToList();
        return new MigrationPreviewDto(module, table.FileProblems, table.IgnoredColumns, rows);
    }

    /// <summary>The action a preview row carries — what <see cref="CommitAsync"/> will do with
    /// that row in answer to the same options, told to the client so it cannot drift from the
    /// apply.</summary>
    private static string ActionOf(MigrationPlanItem item) => item.Status switch
    {
        MigrationRowStatus.Skip    => "Skip",
        MigrationRowStatus.Error => "None",
        _                          => item.IsUpdate ? "Update" : "Create",
    };

    public async Task<MigrationResultDto> CommitAsync(string module, string fileName, byte[] content,
        MigrationOptionsDto options, CancellationToken ct = default, IProgress<MigrationProgressDto>? progress = null)
    {
        var m = Module(module);
        var table = MigrationTable.Load(fileName, content, m.Columns);
        if (table.FileProblems.Count > 0)
            return new MigrationResultDto(0, 0, 0, table.FileProblems.Count, table.FileProblems, null);

        // Analysis runs before the tracker is cleared, so anything it loaded is dropped before the
        // first write.
        var plan = await m.AnalyzeAsync(table, options, ct);
        _db.ChangeTracker.Clear();            // start the writes clean

        // A shared demo is capped by the number of records it creates (a bulk load must not
        // defeat the cap the single Save path enforces). Updates are exempt — see DemoMode.
        var adding = plan.Count(i => i.Apply != null && !i.IsUpdate);
        if (m.DemoModule is { } cappedModule && adding > 0)
            DemoMode.Check(cappedModule, adding);

        int created = 0, updated = 0;
        var failures = new List<string>();
        bool bulk = m.ApplyInBulk;
        // Opened lazily and only in bulk mode; null means no slice is open at present.
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx = null;
        int inSlice = 0;
        try
        {
            // Only items with an apply step are run, in ApplyOrder. OrderBy is stable, so items
            // with equal ApplyOrder keep their plan order.
            var toApply = plan.Where(i => i.Apply != null).OrderBy(i => i.ApplyOrder).ToList();
            foreach (var item in toApply)
            {
                // The first row of each slice opens the transaction, and the rest of the slice's
                // rows run inside it.
                if (bulk) tx ??= await _db.Database.BeginTransactionAsync(ct);
                try
                {
                    await item.Apply!(ct);
                    if (item.IsUpdate) updated++; else created++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The inner exception's message is preferred because it usually carries the
                    // underlying database error rather than the generic wrapper text.
                    failures.Add($"Row {item.Row} (\"{item.Key}\"): {ex.InnerException?.Message ?? ex.Message}");
                }
                _db.ChangeTracker.Clear();   // drop the uncommitted graph before the next row
                // Reports rows handled so far, failures included, against the number of actionable
                // rows, so the last report reaches the total.
                progress?.Report(new MigrationProgressDto(created + updated + failures.Count, toApply.Count));
                // Commits every BulkSlice rows. With 450 rows, slices commit after rows 200 and
                // 400, and the remaining 50 are committed after the loop.
                if (bulk && ++inSlice >= BulkSlice)
                {
                    await tx!.CommitAsync(ct);
                    await tx.DisposeAsync();
                    tx = null;
                    inSlice = 0;
                }
            }
            // Commits the last, partial slice. Setting tx to null keeps the finally block from
            // disposing it a second time.
            if (tx != null) { await tx.CommitAsync(ct); await tx.DisposeAsync(); tx = null; }

            // Runs only once every row has been handled without cancellation, after all slices are
            // committed.
            await m.FinishAsync(options, ct);
        }
        finally
        {
            if (tx != null) await tx.DisposeAsync(); // canceled/failed mid-slice → slice rolls back
        }

        // Skips come from the plan's statuses. The error count adds apply failures to rows the
        // analysis had already marked as errors. A batch number is returned only when at least one
        // row was written.
        return new MigrationResultDto(created, updated,
            plan.Count(i => i.Status == MigrationRowStatus.Skip),
            failures.Count + plan.Count(i => i.Status == MigrationRowStatus.Error), failures,
            created + updated > 0 ? m.BatchNo : null);
    }

    public byte[] BuildReport(MigrationPreviewDto preview) => MigrationWorkbook.Report(preview);

    public async Task<IReadOnlyList<HistoricalInvoiceDto>> SearchHistoricalInvoicesAsync(bool sales,
        DateTime? from, DateTime? to, string? text, int maxRows = 500, CancellationToken ct = default)
    {
        // The upper bound becomes midnight after the given day and is compared with "<", so any
        // time on the "to" day, whatever its clock part, is included.
        var end = to?.Date.AddDays(1);
        // Trimmed text is wrapped in "%" for a contains-style LIKE; blank or whitespace-only text
        // turns the filter off.
        var pattern = string.IsNullOrWhiteSpace(text) ? null : $"%{text.Trim()}%";
        if (sales)
        {
            // Newest invoices come first, with Id breaking ties on the same date, and at most
            // maxRows are returned.
            return await _db.Set<HistoricalSalesInvoice>().AsNoTracking()
                .Where(i => from == null || i.InvoiceDate >= from)
                .Where(i => end == null || i.InvoiceDate < end)
                .Where(i => pattern == null || EF.Functions.Like(i.InvoiceNo, pattern)
                    || EF.Functions.Like(i.CustomerName, pattern)
                    || (i.CustomerCode != null && EF.Functions.Like(i.CustomerCode, pattern)))
                .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id).Take(maxRows)
                .Select(i => new HistoricalInvoiceDto(i.Id, i.ImportBatchNo, i.InvoiceNo,
                    i.InvoiceDate, i.CustomerCode, i.CustomerName, i.PaymentMode, i.SubTotal,
                    i.DiscountAmount, i.TaxAmount, i.NetTotal, i.AmountPaid, i.Notes))
                .ToListAsync(ct);
        }
        // Purchase invoices fill the same DTO, with the supplier fields and TotalAmount and
        // PaidAmount in the places the sales query uses for customer and net or paid totals.
        return await _db.Set<HistoricalPurchaseInvoice>().AsNoTracking()
            .Where(i => from == null || i.InvoiceDate >= from)
            .Where(i => end == null || i.InvoiceDate < end)
            .Where(i => pattern == null || EF.Functions.Like(i.InvoiceNo, pattern)
                || EF.Functions.Like(i.SupplierName, pattern)
                || (i.SupplierCode != null && EF.Functions.Like(i.SupplierCode, pattern)))
            .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id).Take(maxRows)
            .Select(i => new HistoricalInvoiceDto(i.Id, i.ImportBatchNo, i.InvoiceNo,
                i.InvoiceDate, i.SupplierCode, i.SupplierName, i.PaymentMode, i.SubTotal,
                i.DiscountAmount, i.TaxAmount, i.TotalAmount, i.PaidAmount, i.Notes))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<HistoricalInvoiceLineDto>> GetHistoricalInvoiceLinesAsync(bool sales,
        int invoiceId, CancellationToken ct = default)
    {
        if (sales)
            return await _db.Set<HistoricalSalesInvoiceLine>().AsNoTracking()
                .Where(l => l.HistoricalSalesInvoiceId == invoiceId).OrderBy(l => l.Id)
                .Select(l => new HistoricalInvoiceLineDto(l.ProductCode, l.ProductName, l.UnitName,
                    l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, l.LineTotal))
                .ToListAsync(ct);
        return await _db.Set<HistoricalPurchaseInvoiceLine>().AsNoTracking()
            .Where(l => l.HistoricalPurchaseInvoiceId == invoiceId).OrderBy(l => l.Id)
            .Select(l => new HistoricalInvoiceLineDto(l.ProductCode, l.ProductName, l.UnitName,
                l.Qty, l.UnitCost, l.DiscountPct, l.TaxPct, l.LineTotal))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<HistoricalLedgerEntryDto>> SearchHistoricalLedgerAsync(
        DateTime? from, DateTime? to, string? text, int maxRows = 500, CancellationToken ct = default)
    {
        // Uses the same day-inclusive bound and contains pattern as the invoice search, applied to
        // party and reference fields.
        var end = to?.Date.AddDays(1);
        var pattern = string.IsNullOrWhiteSpace(text) ? null : $"%{text.Trim()}%";
        return await _db.Set<HistoricalLedgerEntry>().AsNoTracking()
            .Where(i => from == null || i.EntryDate >= from)
            .Where(i => end == null || i.EntryDate < end)
            .Where(i => pattern == null || EF.Functions.Like(i.PartyName, pattern)
                || (i.PartyCode != null && EF.Functions.Like(i.PartyCode, pattern))
                || (i.Reference != null && EF.Functions.Like(i.Reference, pattern)))
            .OrderByDescending(i => i.EntryDate).ThenByDescending(i => i.Id).Take(maxRows)
            .Select(i => new HistoricalLedgerEntryDto(i.Id, i.ImportBatchNo, i.PartyType,
                i.PartyCode, i.PartyName, i.EntryDate, i.Reference, i.Description, i.Debit, i.Credit))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<HistoricalBatchDto>> GetHistoricalBatchesAsync(
        CancellationToken ct = default)
    {
        var batches = new List<HistoricalBatchDto>();
        // Each of the three tables is grouped by batch number separately. A batch number found in
        // more than one table therefore gives one entry per table, each dated by its earliest
        // CreatedAt.
        var sales = await _db.Set<HistoricalSalesInvoice>().AsNoTracking()
            .GroupBy(i => i.ImportBatchNo)
            .Select(g => new { Key = g.Key, Count = g.Count(), At = g.Min(x => x.CreatedAt) })
            .ToListAsync(ct);
        batches.AddRange(sales.Select(g => new HistoricalBatchDto(g.Key, "Sales invoices", g.Count, g.At)));
        var purchases = await _db.Set<HistoricalPurchaseInvoice>().AsNoTracking()
            .GroupBy(i => i.ImportBatchNo)
            .Select(g => new { Key = g.Key, Count = g.Count(), At = g.Min(x => x.CreatedAt) })
            .ToListAsync(ct);
        batches.AddRange(purchases.Select(g => new HistoricalBatchDto(g.Key, "Purchase invoices", g.Count, g.At)));
        var ledger = await _db.Set<HistoricalLedgerEntry>().AsNoTracking()
            .GroupBy(i => i.ImportBatchNo)
            .Select(g => new { Key = g.Key, Count = g.Count(), At = g.Min(x => x.CreatedAt) })
            .ToListAsync(ct);
        batches.AddRange(ledger.Select(g => new HistoricalBatchDto(g.Key, "Ledger lines", g.Count, g.At)));
        // Sorted in memory after the three queries, newest import first.
        return batches.OrderByDescending(b => b.ImportedAt).ToList();
    }

    public async Task<int> DeleteHistoricalBatchAsync(string batchNo, CancellationToken ct = default)
    {
        // Lines are loaded with their invoices so they can be removed explicitly, before their
        // parents, in the same save.
        var sales = await _db.Set<HistoricalSalesInvoice>()
            .Include(i => i.Lines).Where(i => i.ImportBatchNo == batchNo).ToListAsync(ct);
        var purchases = await _db.Set<HistoricalPurchaseInvoice>()
            .Include(i => i.Lines).Where(i => i.ImportBatchNo == batchNo).ToListAsync(ct);
        var ledger = await _db.Set<HistoricalLedgerEntry>()
            .Where(i => i.ImportBatchNo == batchNo).ToListAsync(ct);
        _db.RemoveRange(sales.SelectMany(i => i.Lines));
        _db.RemoveRange(sales);
        _db.RemoveRange(purchases.SelectMany(i => i.Lines));
        _db.RemoveRange(purchases);
        _db.RemoveRange(ledger);
        // All removals go in one SaveChanges. An unknown batch number loads nothing and saves
        // nothing.
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear();  // drop the tracked entities (and their children) we just removed
        // Counts invoices and ledger lines but not invoice lines. A batch of 3 invoices holding 10
        // lines plus 5 ledger lines returns 8.
        return sales.Count + purchases.Count + ledger.Count;
    }
}
