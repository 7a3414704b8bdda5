/*
 * Builds one fuel dashboard snapshot from awaited queries on the shared `_db` context and calls to
 * the `_fuel`, `_customers` and `_suppliers` services, then folds the in-memory results into a
 * single DTO. Period figures use the filter's range and the `TripsIn`/`ConfirmedDeliveriesIn`
 * helpers. The tanker status counts, pending counts and the active-trip list read current state
 * and do not use the filter. Totals include tanker counts, volumes, adjustment totals, remaining
 * fuel, sales, cost of goods sold, margin and outstanding balances.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Builds the fuel-station dashboard summary.</summary>
public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<FuelDashboardDto> GetDashboardAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // `from` and `to` act as a half-open range: comparisons below use `>= from` and `< to`.
        var (from, to) = Range(filter);

        // Queries run sequentially — EF Core's scoped context can't interleave two awaits
        // on the same instance.
        var tankerStatuses = await _db.Tankers.AsNoTracking()
            .Where(t => t.IsActive)
            .Select(t => t.Status)
            .ToListAsync(ct);

        // `TripsIn(filter)` is composed into the predicate, so the trip restriction runs inside
        // the same query rather than as a separate round trip.
        var tripLoads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => TripsIn(filter).Select(t => t.Id).Contains(l.FuelTripId)
                        && (filter.ProductId == null || l.ProductId == filter.ProductId))
            .Select(l => new { l.QuantityLiters, l.PurchaseRate })
            .ToListAsync(ct);

        var trips = await TripsIn(filter)
            .Select(t => t.PurchaseInvoice.TotalAmount)
            .ToListAsync(ct);

        // A delivery without a sales invoice adds zero to net, tax and paid, but its liters still
        // count toward delivered volume.
        var deliveries = await ConfirmedDeliveriesIn(filter)
            .Select(d => new
            {
                d.QuantityLiters,
                d.CustomerId,
                d.SalesInvoiceId,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m,
                Tax = d.SalesInvoice != null ? d.SalesInvoice.TaxAmount : 0m,
                Paid = d.SalesInvoice != null ? d.SalesInvoice.AmountPaid : 0m,
            })
            .ToListAsync(ct);

        // Several deliveries can share one invoice, so ids may repeat; `Contains` still matches
        // each ledger row once.
        var invoiceIds = deliveries.Where(d => d.SalesInvoiceId.HasValue)
            .Select(d => d.SalesInvoiceId!.Value).ToList();
        var cost = await _db.StockLedgerEntries.AsNoTracking()
            .Where(s => s.ReferenceType == RetailPOS.Domain.Enums.StockReferenceType.SaleInvoice && invoiceIds.Contains(s.ReferenceId))
            .Select(s => new { s.QuantityChangeBaseUnit, s.UnitCostAtTransaction })
            .ToListAsync(ct);
        // Negating the quantity turns each sale entry into a positive cost, e.g. a change of -1000
        // at unit cost 2.5 adds 2500.
        var cogs = cost.Sum(s => -s.QuantityChangeBaseUnit * s.UnitCostAtTransaction);

        // Adjustments are compared against UTC bounds, while trips and payments compare
        // `CreatedAt`-free dates against the unconverted `from`/`to`.
        var (fromUtc, toUtc) = (from.ToUniversalTime(), to.ToUniversalTime());
        var adjustments = await _db.FuelTripAdjustments.AsNoTracking()
            .Where(a => a.Status == FuelAdjustmentStatus.Approved
                     && a.CreatedAt >= fromUtc && a.CreatedAt < toUtc
                     && (filter.ProductId == null || a.ProductId == filter.ProductId)
                     && (filter.TankerId == null || a.FuelTrip.TankerId == filter.TankerId))
            .Select(a => new { a.Kind, a.QuantityLiters })
            .ToListAsync(ct);

        var activeTrips = await _fuel.GetActiveTripsAsync(ct);
        var detailed = new List<FuelTripDetailDto>();
        foreach (var t in activeTrips)
        {
            // One detail call per active trip, awaited in turn; a trip whose detail comes back
            // null is dropped from both breakdowns.
            var detail = await _fuel.GetTripAsync(t.Id, ct);
            if (detail != null) detailed.Add(detail);
        }

        // Trips on tankers with the same name merge into one row, summing remaining liters over
        // all their product balances.
        var inTankerByOrigin = detailed.GroupBy(t => t.TankerName)
            .Select(g => new FuelNamedQuantityDto(g.Key, g.Sum(t => t.Balances.Sum(b => b.RemainingLiters))))
            .OrderBy(x => x.Name).ToList();
        // Value is remaining liters times purchase rate per balance, e.g. 500 L at 2.0 plus 300 L
        // at 2.2 gives 1660.
        var inStorageByProduct = detailed.SelectMany(t => t.Balances)
            .GroupBy(b => b.ProductName)
            .Select(g => new FuelNamedQuantityDto(g.Key, g.Sum(b => b.RemainingLiters), g.Sum(b => b.RemainingLiters * b.PurchaseRate)))
            .OrderBy(x => x.Name).ToList();

        // Only the completion date is bounded; product, tanker and supplier filters are not
        // applied here.
        var completedTrips = await _db.FuelTrips.AsNoTracking()
            .CountAsync(t => t.Status == FuelTripStatus.Completed
                          && t.CompletedAt >= from && t.CompletedAt < to, ct);
        var pendingDeliveries = await _db.FuelDeliveries.AsNoTracking()
            .CountAsync(d => d.Status == FuelDeliveryStatus.Draft || d.Status == FuelDeliveryStatus.Confirming, ct);
        var pendingAdjustments = await _db.FuelTripAdjustments.AsNoTracking()
            .CountAsync(a => a.Status == FuelAdjustmentStatus.Draft, ct);

        // Any customer with a fuel delivery on any date is included, narrowed only by the customer
        // filter; these ids scope receivables and collections.
        var customerIds = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => filter.CustomerId == null || d.CustomerId == filter.CustomerId)
            .Select(d => d.CustomerId).Distinct().ToListAsync(ct);
        var supplierIds = await _db.FuelTrips.AsNoTracking()
            .Where(t => filter.SupplierId == null || t.SupplierId == filter.SupplierId)
            .Select(t => t.SupplierId).Distinct().ToListAsync(ct);

        // All receivables are loaded, then reduced in memory to the fuel customers.
        var customerOutstanding = (await _customers.GetReceivablesAsync(ct))
            .Where(c => customerIds.Contains(c.Id)).Sum(c => c.CurrentBalance);
        decimal supplierOutstanding = 0;
        // One balance lookup per supplier, summed in sequence.
        foreach (var id in supplierIds)
            supplierOutstanding += await _suppliers.GetCurrentBalanceAsync(id, ct);

        var collected = await _db.CustomerPayments.AsNoTracking()
            .Where(p => customerIds.Contains(p.CustomerId) && p.PaymentDate >= from && p.PaymentDate < to)
            .Select(p => p.Amount).ToListAsync(ct);
        var paid = await _db.SupplierPayments.AsNoTracking()
            .Where(p => supplierIds.Contains(p.SupplierId) && p.PaymentDate >= from && p.PaymentDate < to)
            .Select(p => p.Amount).ToListAsync(ct);

        // Each adjustment kind feeds its own total; other kinds are counted nowhere.
        var issued = adjustments.Where(a => a.Kind == FuelAdjustmentKind.TransferToStorage).Sum(a => a.QuantityLiters);
        var returned = adjustments.Where(a => a.Kind == FuelAdjustmentKind.ReturnToDepot).Sum(a => a.QuantityLiters);
        var loss = adjustments.Where(a => a.Kind == FuelAdjustmentKind.Loss).Sum(a => a.QuantityLiters);
        var found = adjustments.Where(a => a.Kind == FuelAdjustmentKind.Excess).Sum(a => a.QuantityLiters);

        var tripCost = trips.Sum();
        var sales = deliveries.Sum(d => d.Net);
        // Net total includes tax here, e.g. net 1150 with tax 150 gives 1000 ex-VAT, and margin is
        // that minus COGS.
        var salesExVat = sales - deliveries.Sum(d => d.Tax);
        var invoicePaid = deliveries.Sum(d => d.Paid);

        // Positional arguments must follow the DTO's parameter order; partially and fully
        // delivered tankers share one count.
        return new FuelDashboardDto(
            tankerStatuses.Count,
            tankerStatuses.Count(s => s == TankerStatus.Available),
            tankerStatuses.Count(s => s == TankerStatus.Loaded),
            tankerStatuses.Count(s => s == TankerStatus.InTransit),
            tankerStatuses.Count(s => s is TankerStatus.PartiallyDelivered or TankerStatus.FullyDelivered),
            tankerStatuses.Count(s => s == TankerStatus.Maintenance),
            activeTrips.Count, completedTrips, pendingDeliveries, pendingAdjustments,
            tripLoads.Sum(l => l.QuantityLiters), deliveries.Sum(d => d.QuantityLiters),
            inTankerByOrigin.Sum(r => r.Liters),
            loss, found, returned, issued,
            tripCost, sales, invoicePaid, cogs, salesExVat - cogs,
            customerOutstanding, supplierOutstanding,
            collected.Sum(), paid.Sum(),
            inTankerByOrigin, inStorageByProduct);
    }
}
