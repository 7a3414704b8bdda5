/*
 * Records stock adjustments: it checks the requested lines, picks a number, saves the adjustment
 * and its lines, and posts one stock movement per line through the stock service. All of this runs
 * in one database transaction, and the saved record is read back to build the result. Public entry
 * points are CreateAsync, which wraps CreateCoreAsync, and GetRecentAsync for listing.
 * GenerateNextAdjustmentNoAsync is used when the configurable numbering format is missing or
 * disabled.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class StockAdjustmentService : IStockAdjustmentService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public StockAdjustmentService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    /// <summary>
    /// Posts one stock movement per line and writes the adjustment atomically. No
    /// sales/purchase Invoice is touched. This method enforces the hard floors (at least
    /// one line, fuel-item exclusion, every line's quantity &gt; 0, the Decrease shortage
    /// check) so a direct caller can't silently record bad data either.
    /// Allows the same product in multiple lines.
    /// </summary>
    private async Task<StockAdjustmentResultDto> CreateCoreAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default)
    {
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Add at least one product to adjust.");
        }

        // Enum.Parse throws if Type does not name a StockAdjustmentType member. Because this runs
        // before the quantity check, a bad type is reported first.
        var type = Enum.Parse<StockAdjustmentType>(dto.Type);

        if (dto.Lines.Any(l => l.QuantityBaseUnit <= 0))
        {
            throw new InvalidOperationException(
                "Every line's quantity must be greater than zero - use the Increase/Decrease selector to set the direction.");
        }

        // A product linked to any tank counts as fuel. IgnoreQueryFilters makes tanks that the
        // context's global filters would hide count as well.
        var fuelProductIds = await _db.Tanks.IgnoreQueryFilters().AsNoTracking()
            .Select(t => t.ProductId).Distinct().ToListAsync(ct);
        var fuelLines = dto.Lines.Where(l => fuelProductIds.Contains(l.ProductId)).ToList();
        if (fuelLines.Count > 0)
        {
            var products = await _db.Products.AsNoTracking()
                .Where(p => fuelLines.Select(l => l.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            // One message names every fuel line. It uses the product name when found, else
            // "Product {id}".
            throw new InvalidOperationException(string.Join(", ",
                fuelLines.Select(l => products.GetValueOrDefault(l.ProductId, $"Product {l.ProductId}"))) +
                ": fuel stock can't be corrected here - it would desync from Tank Dip's own reconciliation. Record a " +
                "Tank Receipt if fuel was actually delivered; Tank Dip only measures the physical level, it doesn't correct the ledger.");
        }

        // Every line is checked before throwing, so the caller sees all shortages at once, not
        // just the first.
        if (type == StockAdjustmentType.Decrease)
        {
            var shortages = new List<string>();
            foreach (var line in dto.Lines)
            {
                var available = await _stockService.GetCurrentStockAsync(line.ProductId, dto.WarehouseId, ct);
                // For example, a line of 12.5 against 10 available adds "...: decreasing by 12.50
                // but only 10.00 available".
                if (line.QuantityBaseUnit > available)
                {
                    var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
                    shortages.Add($"{product?.Name ?? $"Product {line.ProductId}"}: decreasing by {line.QuantityBaseUnit:N2} but only {available:N2} available");
                }
            }

            if (shortages.Count > 0)
            {
                throw new InvalidOperationException("Not enough stock to decrease - " + string.Join("; ", shortages));
            }
        }

        // The period check runs before the transaction opens. It uses the current UTC time, which
        // is also the basis for AdjustmentDate.
        await _db.EnsurePeriodOpenAsync(DateTime.UtcNow, ct);

        // The transaction covers number consumption, the insert and every movement. If anything
        // throws before CommitAsync, disposing the transaction without a commit leaves none of it
        // committed.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        string adjustmentNo;
        var adjustmentFormat = await _numberingService.GetFormatAsync("StockAdjustment", ct);
        // A null format or a disabled one both fall back to the local ADJ- numbering.
        if (adjustmentFormat?.IsEnabled == true)
        {
            adjustmentNo = await _numberingService.GenerateAndConsumeNextNumberAsync("StockAdjustment", ct);
        }
        else
        {
            adjustmentNo = await GenerateNextAdjustmentNoAsync(ct);
        }

        var adjustment = new StockAdjustment
        {
            AdjustmentNo = adjustmentNo,
            AdjustmentDate = DateTime.UtcNow,
            WarehouseId = dto.WarehouseId,
            Type = type,
            Reason = dto.Reason,
            Notes = dto.Notes,
            // Always true, for both Increase/Decrease.
            CostAffected = true,
            // Always stamped Approved.
            ApprovalStatus = ApprovalStatus.Approved,
            ApprovedAt = DateTime.UtcNow
        };

        foreach (var lineDto in dto.Lines)
        {
            adjustment.Lines.Add(new StockAdjustmentLine
            {
                ProductId = lineDto.ProductId,
                QuantityBaseUnit = lineDto.QuantityBaseUnit,
                UnitCost = lineDto.UnitCost,
                Reason = lineDto.Reason
            });
        }

        _db.StockAdjustments.Add(adjustment);
        // Saving here assigns adjustment.Id, which each movement below needs as its referenceId.
        await _db.SaveChangesAsync(ct);

        foreach (var line in adjustment.Lines)
        {
            var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == line.ProductId, ct);
            // Line quantities are always positive, so the direction comes only from the type. A
            // Decrease line of 3 posts -3.
            var quantityDelta = type == StockAdjustmentType.Increase
                ? line.QuantityBaseUnit
                : -line.QuantityBaseUnit;

            // unitId is null because the quantity is already in base units, tagged with the
            // product's BaseUnitId.
            await _stockService.RecordMovementAsync(
                productId: line.ProductId,
                unitId: null,
                warehouseId: dto.WarehouseId,
                quantity: quantityDelta,
                baseUnitId: product.BaseUnitId,
                unitCost: line.UnitCost,
                referenceType: StockReferenceType.StockAdjustment,
                referenceId: adjustment.Id,
                occurredAt: adjustment.AdjustmentDate,
                ct: ct);
        }

        await transaction.CommitAsync(ct);

        // Reading back with AsNoTracking and Include loads product names for the result lines.
        return await MapToResultDto(adjustment.Id, ct);
    }

    public async Task<StockAdjustmentResultDto> CreateAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default)
    {
        // Check runs before any work. Record runs only if CreateCoreAsync returns, so a failed
        // adjustment is never recorded.
        RetailPOS.Domain.Branding.DemoMode.Check("StockAdjustments", delta: 1);
        var result = await CreateCoreAsync(dto, ct);
        RetailPOS.Domain.Branding.DemoMode.Record("StockAdjustments", delta: 1);
        return result;
    }

    private async Task<StockAdjustmentResultDto> MapToResultDto(int id, CancellationToken ct)
    {
        var adjustment = await _db.StockAdjustments.AsNoTracking()
            .Include(a => a.Lines).ThenInclude(l => l.Product)
            .FirstAsync(a => a.Id == id, ct);

        return new StockAdjustmentResultDto(
            adjustment.Id,
            adjustment.AdjustmentNo,
            adjustment.AdjustmentDate,
            adjustment.Type.ToString(),
            adjustment.Reason,
            adjustment.Lines.Select(l => new StockAdjustmentLineResultDto(
                l.Product != null ? l.Product.Name : string.Empty,
                l.QuantityBaseUnit,
                l.UnitCost,
                l.Reason)).ToList());
    }

    public async Task<IReadOnlyList<StockAdjustmentListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        // The list is sorted newest first before Take, so count limits it to the most recent
        // adjustments. Lines are loaded only to report how many each has.
        var entities = await _db.StockAdjustments.AsNoTracking()
            .Include(a => a.Lines)
            .OrderByDescending(a => a.AdjustmentDate)
            .Take(count)
            .ToListAsync(ct);

        return entities.Select(a => new StockAdjustmentListItemDto(
            a.Id,
            a.AdjustmentNo,
            a.AdjustmentDate,
            a.Type.ToString(),
            a.Reason,
            a.Lines.Count)).ToList();
    }

    public async Task<string> GenerateNextAdjustmentNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // The prefix holds the UTC two-digit year and month, so numbering restarts each month.
        var prefix = $"ADJ-{now:yyMM}-";

        var count = await _db.StockAdjustments
            .CountAsync(a => a.AdjustmentNo.StartsWith(prefix), ct);

        // The next number is one more than the count of existing numbers with this month's prefix,
        // padded to five digits. With 41 matches the result ends in "00042".
        return prefix + (count + 1).ToString("D5");
    }
}
