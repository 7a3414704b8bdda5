/*
 * Records a physical stock count for one warehouse and immediately brings stock levels in line
 * with it. CreateAsync wraps CreateCoreAsync in demo-mode checks. The core rejects empty input,
 * negative quantities and tank-backed products, and requires the accounting period to be open.
 * Inside one transaction it then assigns a count number, stores each line's system and counted
 * quantities, and posts a stock movement for every nonzero variance. GetRecentAsync lists the
 * latest counts with their line and variance totals.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class StockCountService : IStockCountService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public StockCountService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    /// <summary>
    /// Reads the same current-stock figure that a new count stores as SystemQty for each line.
    /// </summary>
    public Task<decimal> GetSystemQtyAsync(int productId, int warehouseId, CancellationToken ct = default)
        => _stockService.GetCurrentStockAsync(productId, warehouseId, ct);

    private async Task<StockCountResultDto> CreateCoreAsync(CreateStockCountDto dto, int processedByUserId, CancellationToken ct = default)
    {
        // These checks run before any query or transaction, so rejected input writes nothing.
        if (dto.Lines.Count == 0) throw new InvalidOperationException("Add at least one product to count.");
        if (dto.Lines.Any(l => l.CountedQty < 0)) throw new InvalidOperationException("Counted quantity can't be negative.");

        // Fuel (tank-backed) products get their counts from tank dips; counting
        // one here would overwrite the dip-derived level with a plain
        // StockCount entry - so block it.
        var fuelProductIds = await _db.Tanks.IgnoreQueryFilters()
            .AsNoTracking()
            .Select(t => t.ProductId)
            .Distinct()
            .ToListAsync(ct);

        var fuelLines = dto.Lines
            .Where(l => fuelProductIds.Contains(l.ProductId))
            .ToList();

        if (fuelLines.Count > 0)
        {
            // Product names are fetched only to build the error message; an id with no matching
            // product falls back to "Product {id}".
            var products = await _db.Products.AsNoTracking()
                .Where(p => fuelLines.Select(l => l.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

            throw new InvalidOperationException(string.Join(", ",
                fuelLines.Select(l => products.GetValueOrDefault(l.ProductId, $"Product {l.ProductId}")))
                + ": fuel stock can't be physically counted here - use Tank Dip to record the real level instead.");
        }

        await _db.EnsurePeriodOpenAsync(DateTime.UtcNow, ct);

        // Commit happens only after every movement is posted; if anything throws first, the
        // transaction is disposed by await using without being committed.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var numbering = await _numberingService.GetFormatAsync("StockCount", ct);
        string countNo;
        // The configured numbering format is used only when it exists and is enabled; otherwise a
        // local monthly SC- sequence is generated.
        if (numbering is not null && numbering.IsEnabled)
            countNo = await _numberingService.GenerateAndConsumeNextNumberAsync("StockCount", ct);
        else
            countNo = await GenerateNextCountNoAsync(ct);

        // The count is saved already Completed and approved by the processing user, so this path
        // has no draft or approval step.
        var stockCount = new StockCount
        {
            CountNo = countNo,
            CountDate = DateTime.UtcNow,
            WarehouseId = dto.WarehouseId,
            Notes = dto.Notes,
            Status = StockCountStatus.Completed,
            ApprovalStatus = ApprovalStatus.Approved,
            ApprovedByUserId = processedByUserId,
            ApprovedAt = DateTime.UtcNow,
        };

        var resultLines = new List<StockCountLineResultDto>();
        // A product appearing on several lines is fetched only once; FirstAsync throws if an id
        // does not exist.
        var productCache = new Dictionary<int, RetailPOS.Domain.Entities.Product>();

        foreach (var line in dto.Lines)
        {
            if (!productCache.TryGetValue(line.ProductId, out var product))
            {
                product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == line.ProductId, ct);
                productCache[line.ProductId] = product;
            }

            // System quantity is read before any movement is posted, so duplicate lines for one
            // product see the same figure; for example, system 10 and counted 8 gives a variance
            // of -2.
            var systemQty = await _stockService.GetCurrentStockAsync(line.ProductId, dto.WarehouseId, ct);
            var variance = line.CountedQty - systemQty;

            stockCount.Lines.Add(new StockCountLine
            {
                ProductId = line.ProductId,
                SystemQty = systemQty,
                CountedQty = line.CountedQty,
            });

            resultLines.Add(new StockCountLineResultDto(product.Name, systemQty, line.CountedQty, variance));
        }

        _db.StockCounts.Add(stockCount);
        // Saving here assigns stockCount.Id, which the movements below use as their reference.
        await _db.SaveChangesAsync(ct);

        // Adjust the stock to match the counted numbers - the whole point of
        // a count is to make the system reflect reality.
        foreach (var (line, result) in dto.Lines.Zip(resultLines))
        {
            // Zip pairs input lines with results by position, which works because resultLines was
            // filled in the same loop order. Lines with zero variance post nothing.
            if (result.VarianceQty == 0) continue;

            var product = productCache[line.ProductId];
            // Posts the signed variance in the product's base unit at its current cost price, so a
            // variance of -2 removes two base units.
            await _stockService.RecordMovementAsync(
                productId: line.ProductId,
                productBatchId: null,
                warehouseId: dto.WarehouseId,
                quantityInTransactionUnit: result.VarianceQty,
                transactionUnitId: product.BaseUnitId,
                unitCostAtTransaction: product.CostPrice,
                referenceType: StockReferenceType.StockCount,
                referenceId: stockCount.Id,
                transactionDate: stockCount.CountDate,
                ct: ct);
        }

        await transaction.CommitAsync(ct);
        return new StockCountResultDto(stockCount.Id, stockCount.CountNo, stockCount.CountDate, resultLines);
    }

    public async Task<StockCountResultDto> CreateAsync(CreateStockCountDto dto, int processedByUserId, CancellationToken ct = default)
    {
        // Record runs only after the count succeeds, so a failed count is not added to the demo
        // tally.
        Domain.Branding.DemoMode.Check("StockCounts", 1);
        var result = await CreateCoreAsync(dto, processedByUserId, ct);
        Domain.Branding.DemoMode.Record("StockCounts", 1);
        return result;
    }

    public async Task<IReadOnlyList<StockCountListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        // Returns the newest counts first, limited to count items; the last value counts the lines
        // whose counted quantity differs from the system quantity.
        return await _db.StockCounts
            .AsNoTracking()
            .Include(c => c.Lines)
            .OrderByDescending(c => c.CountDate)
            .Take(count)
            .Select(c => new StockCountListItemDto(
                c.Id,
                c.CountNo,
                c.CountDate,
                c.Status.ToString(),
                c.Lines.Count,
                c.Lines.Count(l => l.CountedQty != l.SystemQty)))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Numbers by counting existing counts that share the current UTC year-month prefix; with three
    /// already present, the next number is the prefix plus 0004.
    /// </summary>
    private async Task<string> GenerateNextCountNoAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var prefix = "SC-" + now.ToString("yyMM") + "-";
        var countThisMonth = await _db.StockCounts.CountAsync(c => c.CountNo.StartsWith(prefix), ct);
        return prefix + (countThisMonth + 1).ToString("D4");
    }
}
