/*
 * Manages recipes (bills of materials) and production orders that turn component stock into
 * finished-goods stock. A recipe's line quantities yield its OutputQty, so availability checks and
 * completion scale each line by the ratio of the quantity to produce to OutputQty. Orders start as
 * Draft and can be completed or cancelled only from Draft. Completion first pre-checks stock,
 * then, inside one transaction, records component consumption at current cost price, updates the
 * finished product's weighted average cost, records the output receipt and saves the order. Each
 * write method returns its result by reloading through the matching by-id read method, so names
 * and unit abbreviations are filled in.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ProductionService : IProductionService
{
    /// <summary>
    /// Reads that feed result DTOs use AsNoTracking, while reads whose entities are changed stay
    /// tracked so SaveChangesAsync persists the edits.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public ProductionService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    // ── Bill of Materials ────────────────────────────────────

    public async Task<BomResultDto> CreateBomAsync(CreateBomDto dto, CancellationToken ct = default)
    {
        // All checks run before anything is added to the context, so a rejected recipe leaves
        // nothing pending.
        if (dto.Lines.Count == 0)
            throw new InvalidOperationException("A Bill of Materials needs at least one component.");
        // A positive OutputQty also matters later, since availability checks and completion divide
        // by it to get the scale.
        if (dto.OutputQty <= 0)
            throw new InvalidOperationException("Output quantity must be greater than zero.");
        if (dto.Lines.Any(l => l.QtyRequired <= 0))
            throw new InvalidOperationException("Every component's required quantity must be greater than zero.");
        // Only the finished product itself is compared against the component list.
        if (dto.Lines.Any(l => l.ComponentProductId == dto.FinishedProductId))
            throw new InvalidOperationException("A product cannot be a component of its own recipe.");

        // New recipes always start active, and their lines are attached through the navigation
        // collection so one SaveChangesAsync inserts the header and every line.
        var bom = new BillOfMaterial
        {
            FinishedProductId = dto.FinishedProductId,
            Name = dto.Name,
            OutputQty = dto.OutputQty,
            OutputUnitId = dto.OutputUnitId,
            Notes = dto.Notes,
            IsActive = true,
            Lines = dto.Lines.Select(l => new BillOfMaterialLine
            {
                ComponentProductId = l.ComponentProductId,
                QtyRequired = l.QtyRequired,
                UnitId = l.UnitId
            }).ToList()
        };
        _db.BillOfMaterials.Add(bom);
        await _db.SaveChangesAsync(ct);
        // The reload uses the Id assigned by the save; the throw only fires if that row cannot be
        // read back.
        return await GetBomByIdAsync(bom.Id, ct)
               ?? throw new InvalidOperationException("Bill of Materials could not be reloaded after creation.");
    }

    /// <summary>
    /// Sorted by finished product name; the component count comes from Lines.Count rather than
    /// returning the lines themselves.
    /// </summary>
    public async Task<IReadOnlyList<BomListItemDto>> GetBomsAsync(CancellationToken ct = default) =>
        await _db.BillOfMaterials.AsNoTracking()
            .Include(b => b.FinishedProduct)
            .Include(b => b.OutputUnit)
            .Include(b => b.Lines)
            .OrderBy(b => b.FinishedProduct.Name)
            .Select(b => new BomListItemDto(b.Id, b.FinishedProductId, b.FinishedProduct.Name, b.Name,
                b.OutputQty, b.OutputUnit.Abbreviation, b.IsActive, b.Lines.Count))
            .ToListAsync(ct);

    public async Task<BomResultDto?> GetBomByIdAsync(int id, CancellationToken ct = default)
    {
        var bom = await _db.BillOfMaterials.AsNoTracking()
            .Include(b => b.FinishedProduct)
            .Include(b => b.OutputUnit)
            .Include(b => b.Lines).ThenInclude(l => l.ComponentProduct)
            .Include(b => b.Lines).ThenInclude(l => l.Unit)
            .FirstOrDefaultAsync(b => b.Id == id, ct);
        if (bom is null) return null;

        // Missing related product or unit rows show as empty strings instead of null in the
        // result.
        return new BomResultDto(bom.Id, bom.FinishedProductId, bom.FinishedProduct?.Name ?? string.Empty,
            bom.Name, bom.OutputQty, bom.OutputUnitId, bom.OutputUnit?.Abbreviation ?? string.Empty,
            bom.IsActive, bom.Notes,
            bom.Lines.Select(l => new BomLineResultDto(l.ComponentProductId,
                l.ComponentProduct?.Name ?? string.Empty, l.QtyRequired, l.UnitId,
                l.Unit?.Abbreviation ?? string.Empty)).ToList());
    }

    /// <summary>
    /// Loaded tracked so the flag change is saved. IsActive is checked only when a new order is
    /// created, so Draft orders already made from the recipe can still be completed after it is
    /// deactivated.
    /// </summary>
    public async Task SetBomActiveAsync(int id, bool isActive, CancellationToken ct = default)
    {
        var bom = await _db.BillOfMaterials.FirstOrDefaultAsync(b => b.Id == id, ct)
                  ?? throw new InvalidOperationException("Bill of Materials not found.");
        bom.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
    }

    // ── Material availability ────────────────────────────────

    public async Task<IReadOnlyList<MaterialAvailabilityDto>> CheckMaterialAvailabilityAsync(
        int billOfMaterialId, decimal qtyToProduce, int warehouseId, CancellationToken ct = default)
    {
        var bom = await _db.BillOfMaterials.AsNoTracking()
            .Include(b => b.Lines).ThenInclude(l => l.ComponentProduct)
            .Include(b => b.Lines).ThenInclude(l => l.Unit)
            .FirstOrDefaultAsync(b => b.Id == billOfMaterialId, ct)
            ?? throw new InvalidOperationException("Bill of Materials not found.");

        // Example: a recipe with OutputQty 10 and a request for 25 gives scale 2.5, so a line
        // needing 4 reports 10 required.
        var scale = qtyToProduce / bom.OutputQty;
        var results = new List<MaterialAvailabilityDto>();
        foreach (var line in bom.Lines)
        {
            var required = line.QtyRequired * scale;
            // Stock is read one component at a time, awaited in sequence, for the given warehouse
            // only.
            var onHand = await _stockService.GetCurrentStockAsync(line.ComponentProductId, warehouseId, ct);
            // The last flag is true when on-hand stock is at least the scaled requirement, so an
            // exact match counts as enough.
            results.Add(new MaterialAvailabilityDto(line.ComponentProductId,
                line.ComponentProduct?.Name ?? string.Empty,
                required, onHand,
                line.Unit?.Abbreviation ?? string.Empty,
                onHand >= required));
        }
        return results;
    }

    // ── Production Orders ────────────────────────────────────

    private async Task<ProductionOrderResultDto> CreateProductionOrderCoreAsync(
        CreateProductionOrderDto dto, CancellationToken ct = default)
    {
        // Checked before any lookup, so a bad quantity fails without touching the database.
        if (dto.QtyToProduce <= 0)
            throw new InvalidOperationException("Quantity to produce must be greater than zero.");

        var bom = await _db.BillOfMaterials.FirstOrDefaultAsync(b => b.Id == dto.BillOfMaterialId, ct)
                  ?? throw new InvalidOperationException("Bill of Materials not found.");
        // An inactive recipe blocks only new orders; completion does not re-check this flag.
        if (!bom.IsActive)
            throw new InvalidOperationException("This recipe is inactive and can't be used for a new Production Order.");

        // Use the configured numbering format for production orders when present and enabled - otherwise fall back to the built-in auto-numbering (GenerateNextOrderNoAsync).
        var customFormat = await _numberingService.GetFormatAsync("ProductionOrder", ct);
        var orderNo = customFormat is not null && customFormat.IsEnabled
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("ProductionOrder", ct)
            : await GenerateNextOrderNoAsync(ct);

        // The finished product and output unit are copied from the recipe, while quantity,
        // warehouse, schedule and notes come from the request. No order lines exist yet, because
        // lines are written only on completion.
        var order = new ProductionOrder
        {
            OrderNo = orderNo,
            ScheduledDate = dto.ScheduledDate,
            FinishedProductId = bom.FinishedProductId,
            BillOfMaterialId = dto.BillOfMaterialId,
            WarehouseId = dto.WarehouseId,
            QtyToProduce = dto.QtyToProduce,
            OutputUnitId = bom.OutputUnitId,
            Status = ProductionOrderStatus.Draft,
            Notes = dto.Notes
        };
        _db.ProductionOrders.Add(order);
        await _db.SaveChangesAsync(ct);

        return await GetProductionOrderByIdAsync(order.Id, ct)
               ?? throw new InvalidOperationException("Production Order could not be reloaded after creation.");
    }

    public async Task<ProductionOrderResultDto> CreateProductionOrderAsync(
        CreateProductionOrderDto dto, CancellationToken ct = default)
    {
        // The check with a count of 1 runs before any work, and the record runs only after the
        // order is saved and reloaded, so a failed creation is not recorded.
        DemoMode.Check("ProductionOrders", 1);
        var result = await CreateProductionOrderCoreAsync(dto, ct);
        DemoMode.Record("ProductionOrders", 1);
        return result;
    }

    /// <summary>
    /// Builds a prefix from the current UTC year and month, counts orders whose number already
    /// starts with it, and pads the next count to four digits. For example, with 12 such orders,
    /// the next number is the prefix followed by 0013.
    /// </summary>
    private async Task<string> GenerateNextOrderNoAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var prefix = $"PROD-{now:yyMM}-";
        var count = await _db.ProductionOrders.CountAsync(o => o.OrderNo.StartsWith(prefix), ct);
        return prefix + (count + 1).ToString("D4");
    }

    /// <summary>
    /// Newest scheduled date first; the status is shown as its enum name.
    /// </summary>
    public async Task<IReadOnlyList<ProductionOrderListItemDto>> GetProductionOrdersAsync(CancellationToken ct = default) =>
        await _db.ProductionOrders.AsNoTracking()
            .Include(o => o.FinishedProduct)
            .Include(o => o.OutputUnit)
            .OrderByDescending(o => o.ScheduledDate)
            .Select(o => new ProductionOrderListItemDto(o.Id, o.OrderNo, o.ScheduledDate,
                o.FinishedProduct.Name, o.QtyToProduce, o.OutputUnit.Abbreviation,
                o.Status.ToString()))
            .ToListAsync(ct);

    /// <summary>
    /// Lines carry the quantities and costs captured at completion, so a Draft or cancelled order
    /// comes back with an empty line list.
    /// </summary>
    public async Task<ProductionOrderResultDto?> GetProductionOrderByIdAsync(int id, CancellationToken ct = default)
    {
        var order = await _db.ProductionOrders.AsNoTracking()
            .Include(o => o.FinishedProduct)
            .Include(o => o.OutputUnit)
            .Include(o => o.Warehouse)
            .Include(o => o.Lines).ThenInclude(l => l.ComponentProduct)
            .Include(o => o.Lines).ThenInclude(l => l.Unit)
            .FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null) return null;

        return new ProductionOrderResultDto(order.Id, order.OrderNo, order.ScheduledDate, order.CompletedDate,
            order.FinishedProductId, order.FinishedProduct?.Name ?? string.Empty,
            order.QtyToProduce, order.OutputUnit?.Abbreviation ?? string.Empty,
            order.WarehouseId, order.Warehouse?.Name ?? string.Empty,
            order.Status.ToString(), order.TotalMaterialCost, order.Notes, order.CancellationReason,
            order.Lines.Select(l => new ProductionOrderLineResultDto(l.ComponentProductId,
                l.ComponentProduct?.Name ?? string.Empty, l.QtyConsumed, l.Unit?.Abbreviation ?? string.Empty,
                l.UnitCostAtConsumption, l.LineCost)).ToList());
    }

    public async Task<ProductionOrderResultDto> CompleteProductionOrderAsync(int productionOrderId,
        CancellationToken ct = default)
    {
        // Tracked, because the status, dates and cost set at the end are saved through this
        // instance.
        var order = await _db.ProductionOrders.Include(o => o.FinishedProduct)
                        .FirstOrDefaultAsync(o => o.Id == productionOrderId, ct)
                    ?? throw new InvalidOperationException("Production Order not found.");
        // This guard stops an order from consuming stock twice, and stops a cancelled order from
        // being completed.
        if (order.Status != ProductionOrderStatus.Draft)
            throw new InvalidOperationException($"Only a Draft Production Order can be completed - this one is {order.Status}.");

        // The period check uses the completion time in UTC, not the order's scheduled date.
        await _db.EnsurePeriodOpenAsync(DateTime.UtcNow, ct);

        // The recipe is read as it is now, so line quantities or OutputQty edited after the order
        // was created affect what is consumed.
        var bom = await _db.BillOfMaterials
            .Include(b => b.Lines).ThenInclude(l => l.ComponentProduct)
            .FirstOrDefaultAsync(b => b.Id == order.BillOfMaterialId, ct)
            ?? throw new InvalidOperationException("This order's recipe no longer exists.");
        // Example: QtyToProduce 50 with OutputQty 20 gives scale 2.5, so a line of 2 consumes 5.
        var scale = order.QtyToProduce / bom.OutputQty;

        // Pre-check stock on every component before touching anything, outside the transaction, so the actual validation message surfaces.
        foreach (var line in bom.Lines)
        {
            var required = line.QtyRequired * scale;
            var onHand = await _stockService.GetCurrentStockAsync(line.ComponentProductId, order.WarehouseId, ct);
            if (onHand < required)
                throw new InvalidOperationException($"Not enough stock of '{line.ComponentProduct?.Name}' - need {required:N2}, only {onHand:N2} available.");
        }

        // Explicit transaction so the component consumption, the finished-goods receipt and the order update commit together.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // The scaled requirement is recomputed here with the same formula the pre-check used, so
        // the amounts consumed match the amounts checked.
        var orderLines = new List<ProductionOrderLine>();
        decimal totalMaterialCost = 0;
        foreach (var line in bom.Lines)
        {
            var required = line.QtyRequired * scale;
            // Cost is read fresh from the product's CostPrice at completion, and a component that
            // cannot be found is costed at 0.
            var component = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ComponentProductId, ct);
            var unitCost = component?.CostPrice ?? 0;
            var lineCost = required * unitCost;
            totalMaterialCost += lineCost;

            // A negative quantity records consumption from the order's warehouse, referenced to
            // this order's Id.
            await _stockService.RecordMovementAsync(line.ComponentProductId, null, order.WarehouseId, -required,
                line.UnitId, unitCost, StockReferenceType.ProductionOrder, order.Id, DateTime.UtcNow, ct);

            // Each line keeps a snapshot of the unit cost used, so later price changes do not
            // alter the order's recorded cost.
            orderLines.Add(new ProductionOrderLine
            {
                ProductionOrderId = order.Id,
                ComponentProductId = line.ComponentProductId,
                QtyConsumed = required,
                UnitId = line.UnitId,
                UnitCostAtConsumption = unitCost,
                LineCost = lineCost
            });
        }

        // The weighted average is denominated per 1 of the OUTPUT product's own unit - not necessarily the same as the
        // raw materials' unit - hence dividing by QtyToProduce to normalise. Guarded against a division by zero anyway.
        var costPerOutputUnit = order.QtyToProduce > 0 ? totalMaterialCost / order.QtyToProduce : 0;
        // Example: components totalling 120 for 40 output units give 3 per unit, which is both the
        // value passed into the average and the cost on the output movement.
        await _stockService.UpdateWeightedAverageCostAsync(order.FinishedProductId, order.WarehouseId,
            order.QtyToProduce, order.OutputUnitId, costPerOutputUnit, ct);
        // A positive movement of the full QtyToProduce adds the finished goods to the same
        // warehouse the components came from.
        await _stockService.RecordMovementAsync(order.FinishedProductId, null, order.WarehouseId, order.QtyToProduce,
            order.OutputUnitId, costPerOutputUnit, StockReferenceType.ProductionOrderOutput, order.Id,
            DateTime.UtcNow, ct);

        // Lines, status, completion date and total cost are saved in one call before the commit.
        // If anything throws before CommitAsync, disposing the uncommitted transaction rolls back
        // the stock movements as well.
        _db.ProductionOrderLines.AddRange(orderLines);
        order.Status = ProductionOrderStatus.Completed;
        order.CompletedDate = DateTime.UtcNow;
        order.TotalMaterialCost = totalMaterialCost;
        await _db.SaveChangesAsync(ct);

        await transaction.CommitAsync(ct);

        // The reload runs after the commit, so it reads the committed lines and status.
        return await GetProductionOrderByIdAsync(productionOrderId, ct)
               ?? throw new InvalidOperationException("Production Order could not be reloaded after completion.");
    }

    public async Task<ProductionOrderResultDto> CancelProductionOrderAsync(int productionOrderId, string reason,
        CancellationToken ct = default)
    {
        // Empty and whitespace-only reasons are both rejected before the order is loaded.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required to cancel a Production Order.");

        var order = await _db.ProductionOrders.FirstOrDefaultAsync(o => o.Id == productionOrderId, ct)
                    ?? throw new InvalidOperationException("Production Order not found.");
        if (order.Status != ProductionOrderStatus.Draft)
            throw new InvalidOperationException($"Only a Draft Production Order can be cancelled this way - this one is {order.Status}.");

        // Cancelling moves no stock, because a Draft order has not consumed or produced anything
        // yet.
        order.Status = ProductionOrderStatus.Cancelled;
        order.CancellationReason = reason;
        await _db.SaveChangesAsync(ct);

        return await GetProductionOrderByIdAsync(productionOrderId, ct)
               ?? throw new InvalidOperationException("Production Order could not be reloaded after cancellation.");
    }
}
