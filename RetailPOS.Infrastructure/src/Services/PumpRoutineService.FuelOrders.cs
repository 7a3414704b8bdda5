/*
 * Works out whether a supplier's prepaid advance covers a new fuel order, and lists fuel purchase
 * order lines. Both methods treat a product as fuel when some tank holds it, and both then query
 * purchase order lines for those products.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<FuelOrderFundingDto> GetFuelOrderFundingAsync(int supplierId, decimal liters, decimal unitCost, CancellationToken ct = default)
    {
        var balance = await new SupplierService(_db, null).GetCurrentBalanceAsync(supplierId, ct);

        // The fuel product set is the distinct product ids across all tanks.
        var fuelIds = await _db.Tanks.AsNoTracking()
            .Select(t => t.ProductId)
            .Distinct()
            .ToListAsync(ct);

        // Keeps only lines on orders that are neither Received nor Cancelled and still have
        // quantity left to receive.
        var openLines = await _db.PurchaseOrderLines.AsNoTracking()
            .Where(l => fuelIds.Contains(l.ProductId)
                && l.PurchaseOrder.SupplierId == supplierId
                && l.PurchaseOrder.Status != PurchaseOrderStatus.Received
                && l.PurchaseOrder.Status != PurchaseOrderStatus.Cancelled
                && l.QtyOrdered > l.QtyReceived)
            .Select(l => new { l.QtyOrdered, l.QtyReceived, l.UnitCost })
            .ToListAsync(ct);

        // Value of fuel already ordered from this supplier but not yet received.
        var committed = Math.Round(openLines.Sum(l => (l.QtyOrdered - l.QtyReceived) * l.UnitCost), 2);

        // A negative supplier balance means money has been paid in advance.
        var advance = Math.Max(0m, -balance);
        // Available goes negative when open commitments exceed the advance, which raises the
        // shortfall.
        var available = advance - committed;
        // Negative liters or cost count as zero.
        var orderValue = Math.Round(Math.Max(0m, liters) * Math.Max(0m, unitCost), 2);

        // The last value is the shortfall. Example: advance 1000 and committed 400 give available
        // 600; 1000 liters at 1.25 is 1250, so the shortfall is 650. It never drops below zero.
        return new FuelOrderFundingDto(
            Math.Round(balance, 2),
            advance,
            committed,
            orderValue,
            Math.Max(0m, Math.Round(orderValue - available, 2)));
    }

    public async Task<IReadOnlyList<FuelOrderDto>> GetFuelOrdersAsync(bool openOnly, CancellationToken ct = default)
    {
        var fuelIds = await _db.Tanks.AsNoTracking()
            .Select(t => t.ProductId)
            .Distinct()
            .ToListAsync(ct);

        var query = _db.PurchaseOrderLines.AsNoTracking()
            .Where(l => fuelIds.Contains(l.ProductId));

        if (openOnly)
        {
            // Unlike the funding query, lines that are fully received stay listed here while their
            // order is still open.
            query = query.Where(l => l.PurchaseOrder.Status != PurchaseOrderStatus.Received
                && l.PurchaseOrder.Status != PurchaseOrderStatus.Cancelled);
        }

        // Gives the 200 newest lines by order date, one DTO per line, so an order with several
        // fuel lines appears several times.
        return await query
            .OrderByDescending(l => l.PurchaseOrder.OrderDate)
            .Take(200)
            .Select(l => new FuelOrderDto(
                l.PurchaseOrderId,
                l.PurchaseOrder.PoNo,
                l.PurchaseOrder.OrderDate,
                l.PurchaseOrder.ExpectedDate,
                l.PurchaseOrder.Supplier.Name,
                l.Product.Name,
                l.QtyOrdered,
                l.QtyReceived,
                l.PurchaseOrder.Status.ToString()))
            .ToListAsync(ct);
    }
}
