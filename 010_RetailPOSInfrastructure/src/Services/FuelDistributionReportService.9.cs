using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    /// <summary>
    /// Builds one summary line per product that appears in trip loads or confirmed deliveries in
    /// the filter's period; the result is ordered by product name.
    /// </summary>
    public async Task<IReadOnlyList<FuelProductSummaryLineDto>> GetByProductAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var (from, to) = Range(filter);
        var loads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => TripsIn(filter).Select(t => t.Id).Contains(l.FuelTripId))
            .Select(l => new { l.ProductId, l.QuantityLiters, l.PurchaseRate })
            .ToListAsync(ct);
        var deliveries = await ConfirmedDeliveriesIn(filter)
            .Select(d => new
            {
                d.ProductId,
                d.QuantityLiters,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m,
                Tax = d.SalesInvoice != null ? d.SalesInvoice.TaxAmount : 0m
            })
            .ToListAsync(ct);

        // Adjustment timestamps are compared in UTC, so the period bounds are converted first.
        var fromUtc = from.ToUniversalTime();
        var toUtc = to.ToUniversalTime();
        var adjustments = await PostedQuantityAdjustmentsAsync(_db.FuelTripAdjustments
            .Where(a => a.CreatedAt >= fromUtc && a.CreatedAt < toUtc), ct);

        var productIds = loads.Select(l => l.ProductId)
            .Concat(deliveries.Select(d => d.ProductId))
            .Where(id => id != 0)
            .Distinct()
            .ToList();
        // Query filters are ignored so products hidden by them still get their name rather than
        // falling back to the id.
        var names = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return productIds.Select(pid =>
        {
            var lineLoads = loads.Where(l => l.ProductId == pid).ToList();
            var lineDeliveries = deliveries.Where(d => d.ProductId == pid).ToList();
            var txn = adjustments.Where(a => a.ProductId == pid && a.Kind == FuelAdjustmentKind.TransactionLoss).Sum(a => a.DeltaLiters);
            var book = lineLoads.Sum(l => l.QuantityLiters) + lineDeliveries.Sum(d => d.QuantityLiters) + txn;
            // Tank balances are current, not as of the period end, and are queried once per
            // product, so the variance compares today's stock with the period's book total.
            var actual = _db.FuelTanks.Where(t => t.ProductId == pid && t.IsActive).Sum(t => t.CurrentBalanceLiters);
            var cost = lineLoads.Sum(l => l.QuantityLiters * l.PurchaseRate);
            var gain = lineDeliveries.Sum(d => d.Net);
            var tax = lineDeliveries.Sum(d => d.Tax);
            return new FuelProductSummaryLineDto
            {
                ProductId = pid,
                ProductName = names.TryGetValue(pid, out var n) ? n : pid.ToString(),
                Cost = cost,
                Gain = gain,
                Tax = tax,
                Net = gain - cost,
                BookLiters = book,
                ActualLiters = actual,
                VarianceLiters = actual - book
            };
        }).OrderBy(x => x.ProductName).ToList();
    }
}
