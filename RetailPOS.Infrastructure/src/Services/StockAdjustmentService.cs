/*
 * Records a manual stock adjustment, posts its value change, and reads adjustments back for
 * display. CreateAsync wraps CreateCoreAsync between DemoMode checks. The core first runs every
 * validation that can throw: non-empty, positive lines, no fuel products held in tanks, and for
 * decreases a combined batch and warehouse stock check. Then, in one database transaction, it
 * numbers and saves the adjustment, records one signed stock movement per line, and posts a single
 * value voucher. The result is re-read from the database after commit.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Records a manual (Increase or Decrease) stock movement with reason codes and writes the
/// compensating stock value voucher.
/// </summary>
public class StockAdjustmentService : IStockAdjustmentService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public StockAdjustmentService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db; _stockService = stockService; _numberingService = numberingService;
    }

    /// <summary>
    /// All validation throws InvalidOperationException before EnsurePeriodOpenAsync or the
    /// transaction, so a rejected request writes nothing.
    /// </summary>
    private async Task<StockAdjustmentResultDto> CreateCoreAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default)
    {
        if (dto.Lines.Count == 0) throw new InvalidOperationException("Add at least one product to adjust.");
        // Enum.Parse is case-sensitive here and throws ArgumentException for a type string that
        // names no StockAdjustmentType member.
        var type = Enum.Parse<StockAdjustmentType>(dto.Type);
        // Quantities are always entered as positive numbers; only the adjustment type sets their
        // sign later, so a Decrease of 5 becomes a movement of -5.
        if (dto.Lines.Any(l => l.QuantityBaseUnit <= 0))
            throw new InvalidOperationException("Every line's quantity must be greater than zero - use the Increase/Decrease selector to set the direction.");

        // Fuel held in tanks can't be adjusted here; its stock comes from Tank Receipts.
        var fuelProductIds = await _db.Tanks.IgnoreQueryFilters().AsNoTracking()
            .Select(t => t.ProductId).Distinct().ToListAsync(ct);
        // IgnoreQueryFilters makes tanks excluded by global query filters still mark their product
        // as fuel.
        var fuelLines = dto.Lines.Where(l => fuelProductIds.Contains(l.ProductId)).ToList();
        if (fuelLines.Count > 0)
        {
            // Names are looked up only to build the message, and a product without a row falls
            // back to "Product {id}".
            var products = await _db.Products.AsNoTracking()
                .Where(p => fuelLines.Select(l => l.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            throw new InvalidOperationException(string.Join(", ",
                fuelLines.Select(l => products.GetValueOrDefault(l.ProductId, $"Product {l.ProductId}")))
                + ": fuel stock can't be corrected here - it would desync from Tank Dip's own reconciliation. "
                + "Record a Tank Receipt if fuel was actually delivered; Tank Dip only measures the physical level, it doesn't correct the ledger.");
        }

        // A decrease checks stock up front, returning a clear per-product shortfall summary rather than a bare
        // exception from whichever line happened to hit the movement path first.
        if (type == StockAdjustmentType.Decrease)
        {
            var shortages = new List<string>();

            // Lines sharing a batch are summed before comparing.
            foreach (var g in dto.Lines.Where(l => l.ProductBatchId.HasValue)
                .GroupBy(l => l.ProductBatchId!.Value))
            {
                // A missing batch or a line whose product differs from the batch's product throws
                // at once, while quantity shortfalls are only collected. For example, two lines on
                // one batch for 3 and 4 against 6 on hand combine to 7, which adds a shortage.
                var batch = await _db.ProductBatches.AsNoTracking().Include(b => b.Product)
                                .FirstOrDefaultAsync(b => b.Id == g.Key, ct)
                            ?? throw new InvalidOperationException($"Batch {g.Key} not found.");
                if (g.Any(l => l.ProductId != batch.ProductId))
                    throw new InvalidOperationException(
                        $"Batch {batch.BatchNo} belongs to {batch.Product?.Name}, not to the product on that line.");
                var combined = g.Sum(l => l.QuantityBaseUnit);
                if (combined > batch.QuantityOnHandBaseUnit)
                    shortages.Add($"{batch.Product?.Name}: batch {batch.BatchNo} has only "
                                  + $"{batch.QuantityOnHandBaseUnit:N2}, decreasing by {combined:N2}");
            }

            // Each line is compared on its own against the product's current stock in the target
            // warehouse, including lines that also passed the batch check.
            foreach (var line in dto.Lines)
            {
                var available = await _stockService.GetCurrentStockAsync(line.ProductId, dto.WarehouseId, ct);
                if (line.QuantityBaseUnit > available)
                {
                    var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
                    shortages.Add($"{product?.Name ?? $"Product {line.ProductId}"}: decreasing by {line.QuantityBaseUnit:N2} but only {available:N2} available");
                }
            }
            // Every shortage found above goes into one exception, joined with semicolons.
            if (shortages.Count > 0)
                throw new InvalidOperationException("Not enough stock to decrease - " + string.Join("; ", shortages));
        }

        await _db.EnsurePeriodOpenAsync(DateTime.UtcNow, ct);
        // If anything below throws before CommitAsync, disposing the uncommitted transaction in
        // the finally block rolls back the saved adjustment, movements and voucher together.
        var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Use the configured numbering format when enabled; otherwise fall back to the built-in sequence.
            string numA;
            var adjFormat = await _numberingService.GetFormatAsync("StockAdjustment", ct);
            // The null-conditional test treats a missing format the same as a disabled one.
            if (adjFormat?.IsEnabled == true)
            {
                numA = await _numberingService.GenerateAndConsumeNextNumberAsync("StockAdjustment", ct);
            }
            else
            {
                // The fallback number is counted inside this transaction, before the new
                // adjustment row is saved.
                numA = await GenerateNextAdjustmentNoAsync(ct);
            }
            var adjustment = new StockAdjustment
            {
                AdjustmentNo = numA,
                AdjustmentDate = DateTime.UtcNow,
                WarehouseId = dto.WarehouseId,
                Type = type,
                Reason = dto.Reason,
                Notes = dto.Notes,
                // Every adjustment (increase or decrease) changes stock value.
                CostAffected = true,
                ApprovalStatus = ApprovalStatus.Approved, ApprovedAt = DateTime.UtcNow,
            };
            foreach (var l in dto.Lines)
            {
                adjustment.Lines.Add(new StockAdjustmentLine
                {
                    ProductId = l.ProductId, QuantityBaseUnit = l.QuantityBaseUnit, UnitCost = l.UnitCost,
                    Reason = l.Reason, ProductBatchId = l.ProductBatchId
                });
            }
            _db.StockAdjustments.Add(adjustment);
            // Saving here assigns adjustment.Id, which each stock movement below uses as its
            // reference.
            await _db.SaveChangesAsync(ct);

            foreach (var line in adjustment.Lines)
            {
                // FirstAsync throws if a line's product no longer exists, which aborts the whole
                // transaction.
                var product = await _db.Products.AsNoTracking()
                    .FirstAsync(p => p.Id == line.ProductId, ct);
                // The batch id is passed through, so batch-level quantities move with the
                // warehouse total.
                var signed = type == StockAdjustmentType.Increase
                    ? line.QuantityBaseUnit : -line.QuantityBaseUnit;
                await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, dto.WarehouseId,
                    signed, product.BaseUnitId, line.UnitCost, StockReferenceType.Adjustment,
                    adjustment.Id, adjustment.AdjustmentDate, ct);
            }

            // One compensating voucher for the whole adjustment, signed the same way as the movements above.
            var delta = adjustment.Lines.Sum(l => l.QuantityBaseUnit * l.UnitCost)
                      * (type == StockAdjustmentType.Increase ? 1m : -1m);
            await _db.PostStockValueChangeAsync(
                "JV-" + adjustment.AdjustmentNo, adjustment.AdjustmentDate,
                "Stock adjustment " + adjustment.AdjustmentNo + " - " + adjustment.Reason, delta,
                isOpeningStock: string.Equals(adjustment.Reason, "Opening Stock", StringComparison.OrdinalIgnoreCase),
                ct);

            await transaction.CommitAsync(ct);
            // The result is loaded after commit so line product names come from the database, not
            // from the request.
            return await MapToResultDto(adjustment.Id, ct);
        }
        finally { if (transaction is not null) await transaction.DisposeAsync(); }
    }

    public async Task<StockAdjustmentResultDto> CreateAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default)
    {
        // The demo limit is checked before any work and recorded only when the core returns, so a
        // failed adjustment does not count against it.
        DemoMode.Check("StockAdjustments", 1);
        var result = await CreateCoreAsync(dto, ct);
        DemoMode.Record("StockAdjustments", 1);
        return result;
    }

    private async Task<StockAdjustmentResultDto> MapToResultDto(int id, CancellationToken ct)
    {
        // Products are included so each line gets a name; a line without a loaded product gets an
        // empty string.
        var a = await _db.StockAdjustments.AsNoTracking()
            .Include(x => x.Lines).ThenInclude(l => l.Product)
            .FirstAsync(x => x.Id == id, ct);
        return new StockAdjustmentResultDto(a.Id, a.AdjustmentNo, a.AdjustmentDate, a.Type.ToString(), a.Reason,
            a.Lines.Select(l => new StockAdjustmentLineResultDto(l.Product != null ? l.Product.Name : string.Empty, l.QuantityBaseUnit, l.UnitCost, l.Reason)).ToList());
    }

    public async Task<IReadOnlyList<StockAdjustmentListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        // Adjustments are ordered newest first by date and limited to count, and only the number
        // of lines is projected, not the lines themselves.
        return await _db.StockAdjustments.AsNoTracking()
            .Include(a => a.Lines)
            .OrderByDescending(a => a.AdjustmentDate)
            .Take(count)
            .Select(a => new StockAdjustmentListItemDto(
                a.Id, a.AdjustmentNo, a.AdjustmentDate, a.Type.ToString(), a.Reason, a.Lines.Count))
            .ToListAsync(ct);
    }

    /// <summary>Generates the next adjustment number.</summary>
    public async Task<string> GenerateNextAdjustmentNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // The prefix uses the UTC month, so the sequence restarts whenever the UTC year and month
        // change.
        var prefix = $"ADJ-{now:yyMM}-";
        var count = await _db.StockAdjustments.CountAsync(a => a.AdjustmentNo.StartsWith(prefix), ct);
        // If 41 adjustments already start with this month's prefix, the new number ends in 00042.
        // D5 pads to five digits but does not cap larger counts.
        return prefix + (count + 1).ToString("D5");
    }
}
