using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// EF Core implementation of <see cref="IPurchaseOrderService"/>. A purchase order
/// is a sub-document: creating one writes the order and its lines in a single
/// <c>SaveChangesAsync</c> call, so the header and its lines are saved together.
/// </summary>
public class PurchaseOrderService : IPurchaseOrderService
{
    /// <summary>
    /// The context used for every query and write here: CreateAsync and CancelAsync save through
    /// it, and the read methods load untracked data from it.
    /// </summary>
    private readonly RetailPosDbContext _db;

    /// <summary>
    /// Supplies the configured "PurchaseOrder" format and consumes its next number. When no enabled
    /// format comes back, CreateAsync uses GenerateNextPoNoAsync instead.
    /// </summary>
    private readonly INumberingService _numberingService;

    public PurchaseOrderService(
        RetailPosDbContext db,
        INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    /// <inheritdoc />
    public async Task<PurchaseOrderResultDto> CreateAsync(
        CreatePurchaseOrderDto dto,
        CancellationToken ct = default)
    {
        // An empty line list is refused before any number is generated, so a rejected order
        // consumes nothing from the numbering series.
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Add at least one product to the order.");
        }

        // Quantity must be at least 1, while a unit cost of 0 is allowed. For example, qty 5 at
        // cost 0 passes and qty 0 at cost 2.50 throws. A single bad line rejects the whole order.
        if (dto.Lines.Any(l => l.QtyOrdered <= 0 || l.UnitCost < 0))
        {
            throw new InvalidOperationException(
                "Every line needs a positive quantity and a non-negative unit cost.");
        }

        // Number the order: the configurable series when its format is
        // enabled, otherwise the default PO-yyMM-#### number.
        var format = await _numberingService.GetFormatAsync(
            "PurchaseOrder", ct);
        // The property pattern is false both for a null format and for one with IsEnabled false,
        // and either case takes the default PO number.
        var poNo = format is { IsEnabled: true }
            ? await _numberingService.GenerateAndConsumeNextNumberAsync(
                "PurchaseOrder", ct)
            : await GenerateNextPoNoAsync(ct);

        // Status starts at Sent, one of the two statuses GetOpenOrdersForSupplierAsync lists, so a
        // new order shows as open for its supplier straight away.
        var order = new PurchaseOrder
        {
            PoNo = poNo,
            OrderDate = DateTime.UtcNow,
            SupplierId = dto.SupplierId,
            ExpectedDate = dto.ExpectedDate,
            Status = PurchaseOrderStatus.Sent,
            Notes = dto.Notes,
            // There is no approval step, so the order is created already approved.
            ApprovalStatus = ApprovalStatus.Approved,
            ApprovedAt = DateTime.UtcNow
        };

        // Each DTO line becomes one order line with nothing received yet. Two lines for the same
        // product stay as separate lines and are not merged.
        foreach (var line in dto.Lines)
        {
            order.Lines.Add(new PurchaseOrderLine
            {
                ProductId = line.ProductId,
                QtyOrdered = line.QtyOrdered,
                QtyReceived = 0,
                UnitCost = line.UnitCost
            });
        }

        // Adding the header also tracks the new lines, because EF Core reaches them through its
        // Lines collection.
        _db.PurchaseOrders.Add(order);

        // One save call: the order and its lines are persisted together.
        await _db.SaveChangesAsync(ct);

        // Re-reads the order so the result carries supplier and product names. The null-forgiving
        // operator relies on the row having just been saved through this same context.
        return (await GetByIdAsync(order.Id, ct))!;
    }

    /// <inheritdoc />
    public async Task<PurchaseOrderResultDto?> GetByIdAsync(
        int id,
        CancellationToken ct = default)
    {
        // AsNoTracking keeps this read-only graph out of the change tracker, and ThenInclude loads
        // each line's product so its name can be mapped.
        var order = await _db.PurchaseOrders
            .AsNoTracking()
            .Include(o => o.Supplier)
            .Include(o => o.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(o => o.Id == id, ct);

        if (order is null)
        {
            return null;
        }

        // A missing supplier or product maps to an empty name rather than null, and the status
        // enum is returned as its name text.
        return new PurchaseOrderResultDto(
            order.Id,
            order.PoNo,
            order.OrderDate,
            order.SupplierId,
            order.Supplier != null ? order.Supplier.Name : string.Empty,
            order.ExpectedDate,
            order.Status.ToString(),
            order.Notes,
            order.Lines
                .Select(l => new PurchaseOrderLineResultDto(
                    l.ProductId,
                    l.Product != null ? l.Product.Name : string.Empty,
                    l.QtyOrdered,
                    l.QtyReceived,
                    l.UnitCost))
                .ToList());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PurchaseOrderListItemDto>> GetRecentAsync(
        int count,
        CancellationToken ct = default)
    {
        // Lists the newest orders first, capped at count. The last field is the number of lines,
        // not the total quantity ordered.
        return await _db.PurchaseOrders
            .AsNoTracking()
            .Include(o => o.Supplier)
            .Include(o => o.Lines)
            .OrderByDescending(o => o.OrderDate)
            .Take(count)
            .Select(o => new PurchaseOrderListItemDto(
                o.Id,
                o.PoNo,
                o.OrderDate,
                o.Supplier != null ? o.Supplier.Name : string.Empty,
                o.Status.ToString(),
                o.Lines.Count))
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PurchaseOrderListItemDto>> GetOpenOrdersForSupplierAsync(
        int supplierId,
        CancellationToken ct = default)
    {
        // Only Sent and PartiallyReceived orders for this supplier are listed, oldest first, so
        // cancelled orders drop out.
        return await _db.PurchaseOrders
            .AsNoTracking()
            .Include(o => o.Supplier)
            .Include(o => o.Lines)
            .Where(o => o.SupplierId == supplierId
                        && (o.Status == PurchaseOrderStatus.Sent
                            || o.Status == PurchaseOrderStatus.PartiallyReceived))
            .OrderBy(o => o.OrderDate)
            .Select(o => new PurchaseOrderListItemDto(
                o.Id,
                o.PoNo,
                o.OrderDate,
                o.Supplier != null ? o.Supplier.Name : string.Empty,
                o.Status.ToString(),
                o.Lines.Count))
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task CancelAsync(int id, CancellationToken ct = default)
    {
        // Loaded tracked, unlike the read methods, so the status change below is detected and
        // written by SaveChangesAsync.
        var order = await _db.PurchaseOrders
            .FirstOrDefaultAsync(o => o.Id == id, ct)
            ?? throw new KeyNotFoundException($"Purchase order {id} not found.");

        // Cancelling only changes the order's status; stock is not touched.
        order.Status = PurchaseOrderStatus.Cancelled;
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<string> GenerateNextPoNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // The prefix uses the two-digit year and month of the current UTC time, so the month
        // boundary follows UTC rather than local time.
        var datePart = now.ToString("yyMM");
        var prefix = $"PO-{datePart}-";

        // Count POs already issued this month.
        var countThisMonth = await _db.PurchaseOrders
            .CountAsync(o => o.PoNo.StartsWith(prefix), ct);

        // The next sequence is the count plus one, padded to four digits. For example, 41 matching
        // orders yield "0042", and past 9999 the number simply grows to five digits. Cancelled
        // orders still match the prefix, so they keep their slots in the count.
        var sequence = (countThisMonth + 1).ToString("D4");

        return $"{prefix}{sequence}";
    }
}
