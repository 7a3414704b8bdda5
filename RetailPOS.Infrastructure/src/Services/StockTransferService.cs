/*
 * Moves solid stock from one warehouse to another as a single completed transfer, and also lists
 * active warehouses and recent transfers. The public create call runs DemoMode.Check first and
 * DemoMode.Record only after the core routine returns. The core routine checks the lines, source
 * stock and tank-held products before it opens a transaction. Inside the transaction it takes a
 * transfer number, saves the header and lines, then posts an outgoing and an incoming movement per
 * line, both tagged with the transfer id. After commit the saved transfer is read back with names
 * to build the result.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class StockTransferService : IStockTransferService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public StockTransferService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    /// <summary>
    /// Only active warehouses are listed; descending on IsMainWarehouse puts the main warehouse
    /// first, then the rest sort by name.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default)
        => await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive)
            .OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.Name)
            .Select(w => new WarehouseDto(w.Id, w.Name, w.IsMainWarehouse))
            .ToListAsync(ct);

    private async Task<StockTransferResultDto> CreateCoreAsync(CreateStockTransferDto dto, CancellationToken ct = default)
    {
        if (dto.Lines.Count == 0)
            throw new InvalidOperationException("Add at least one product to transfer.");

        if (dto.FromWarehouseId == dto.ToWarehouseId)
            throw new InvalidOperationException("Source and destination warehouse must be different.");

        // Every line is checked before throwing, so one message lists all shortages, e.g. asking
        // for 12 with 10 on hand yields "transferring 12.00 but only 10.00 available". These reads
        // happen before the transaction opens.
        var shortages = new List<string>();
        foreach (var line in dto.Lines)
        {
            var available = await _stockService.GetCurrentStockAsync(line.ProductId, dto.FromWarehouseId, ct);
            if (line.QuantityBaseUnit > available)
            {
                var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
                shortages.Add($"{product?.Name ?? $"Product {line.ProductId}"}: transferring {line.QuantityBaseUnit:N2} but only {available:N2} available at the source warehouse");
            }
        }
        if (shortages.Count > 0)
            throw new InvalidOperationException("Not enough stock to transfer - " + string.Join("; ", shortages));

        // Fuel is held in tanks with dip readings; this screen handles solid goods only,
        // so any product stored in a tank is refused here.
        var fuelProductIds = await _db.Tanks.IgnoreQueryFilters().AsNoTracking().Select(t => t.ProductId).Distinct().ToListAsync(ct);
        // The tank query above ignores query filters, so a product in any tank row counts as fuel,
        // including tanks those filters would hide.
        var fuelLines = dto.Lines.Where(l => fuelProductIds.Contains(l.ProductId)).ToList();
        if (fuelLines.Count > 0)
        {
            // All rejected names come from one query; an id without a product row falls back to
            // "Product {id}".
            var products = await _db.Products.AsNoTracking()
                .Where(p => fuelLines.Select(l => l.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            throw new InvalidOperationException(string.Join(", ", fuelLines.Select(l => products.GetValueOrDefault(l.ProductId, $"Product {l.ProductId}")))
                + ": fuel stock can't be moved between warehouses here - this screen has no awareness of tank capacity or dip readings on either side. Use Tank Receipt at the destination instead.");
        }

        // The accounting period is checked against the current UTC time, which is also the
        // transfer date set below.
        await _db.EnsurePeriodOpenAsync(DateTime.UtcNow, ct);
        // The transaction covers numbering, the save and every movement; leaving this scope
        // without reaching CommitAsync disposes it uncommitted, so the work is rolled back.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        string transferNo;
        var format = await _numberingService.GetFormatAsync("StockTransfer", ct);
        // A missing or disabled "StockTransfer" format falls back to the local monthly counter.
        if (format?.IsEnabled == true)
            transferNo = await _numberingService.GenerateAndConsumeNextNumberAsync("StockTransfer", ct);
        else
            transferNo = await GenerateNextTransferNoAsync(ct);

        var transfer = new StockTransfer
        {
            TransferNo = transferNo,
            TransferDate = DateTime.UtcNow,
            FromWarehouseId = dto.FromWarehouseId,
            ToWarehouseId = dto.ToWarehouseId,
            Reference = dto.Reference,
            Remarks = dto.Remarks,
            Status = StockTransferStatus.Completed,
        };
        foreach (var line in dto.Lines)
            transfer.Lines.Add(new StockTransferLine
            {
                ProductId = line.ProductId,
                QuantityBaseUnit = line.QuantityBaseUnit,
                UnitCost = line.UnitCost,
            });

        _db.StockTransfers.Add(transfer);
        // Saving first gives transfer.Id a value, which both movements use as their reference.
        await _db.SaveChangesAsync(ct);

        foreach (var line in transfer.Lines)
        {
            // FirstAsync throws if the product row is gone; its base unit is used for both
            // movements because quantities are in base units.
            var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == line.ProductId, ct);
            // The source gets the negated quantity and the destination the same amount positive,
            // at the same unit cost and date.
            await _stockService.RecordMovementAsync(
                line.ProductId, null, dto.FromWarehouseId,
                -line.QuantityBaseUnit, product.BaseUnitId, line.UnitCost,
                StockReferenceType.StockTransferOut, transfer.Id, transfer.TransferDate, ct);
            await _stockService.RecordMovementAsync(
                line.ProductId, null, dto.ToWarehouseId,
                line.QuantityBaseUnit, product.BaseUnitId, line.UnitCost,
                StockReferenceType.StockTransferIn, transfer.Id, transfer.TransferDate, ct);
        }

        await transaction.CommitAsync(ct);

        // The result is re-read after commit so warehouse and product names come from the
        // database.
        return await MapToResultDto(transfer.Id, ct);
    }

    public async Task<StockTransferResultDto> CreateAsync(CreateStockTransferDto dto, CancellationToken ct = default)
    {
        DemoMode.Check("StockTransfers", 1);
        var result = await CreateCoreAsync(dto, ct);
        DemoMode.Record("StockTransfers", 1);
        return result;
    }

    /// <summary>
    /// Returns null when no transfer has the id, even though the declared type is non-nullable.
    /// </summary>
    private async Task<StockTransferResultDto> MapToResultDto(int id, CancellationToken ct)
    {
        var transfer = await _db.StockTransfers.AsNoTracking()
            .Include(t => t.FromWarehouse).Include(t => t.ToWarehouse).Include(t => t.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        if (transfer is null)
            return null!;

        return new StockTransferResultDto(
            transfer.Id, transfer.TransferNo, transfer.TransferDate,
            transfer.FromWarehouse != null ? transfer.FromWarehouse.Name : string.Empty,
            transfer.ToWarehouse != null ? transfer.ToWarehouse.Name : string.Empty,
            transfer.Lines.Select(l => new StockTransferLineResultDto(l.Product != null ? l.Product.Name : string.Empty, l.QuantityBaseUnit, l.UnitCost)).ToList()
        );
    }

    /// <summary>
    /// Newest transfers come first, limited to count, each with its line count.
    /// </summary>
    public async Task<IReadOnlyList<StockTransferListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
        => await _db.StockTransfers.AsNoTracking()
            .Include(t => t.FromWarehouse).Include(t => t.ToWarehouse).Include(t => t.Lines)
            .OrderByDescending(t => t.TransferDate)
            .Take(count)
            .Select(t => new StockTransferListItemDto(
                t.Id, t.TransferNo, t.TransferDate,
                t.FromWarehouse != null ? t.FromWarehouse.Name : string.Empty,
                t.ToWarehouse != null ? t.ToWarehouse.Name : string.Empty,
                t.Lines.Count))
            .ToListAsync(ct);

    /// <summary>
    /// The number is the count of existing numbers with this month's prefix plus one, so 41 matches
    /// give prefix plus "0042".
    /// </summary>
    private async Task<string> GenerateNextTransferNoAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var prefix = $"ST-{now:yyMM}-";
        var count = await _db.StockTransfers.CountAsync(t => t.TransferNo.StartsWith(prefix), ct);
        return $"{prefix}{(count + 1):D4}";
    }
}
