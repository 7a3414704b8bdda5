/*
 * Builds a per-product fuel summary for the filtered period. It reads trip loads, confirmed
 * deliveries and posted adjustments, and collects the product ids seen in loads or deliveries.
 * Each product's rows are then folded into quantities, cost, revenue, average rates, margin and
 * shortage, and the lines are sorted by name.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // Only the adjustment query below uses these bounds; loads and deliveries are filtered
        // through TripsIn and ConfirmedDeliveriesIn.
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

        // Adjustments are matched on UTC bounds: the start is inclusive and the end exclusive.
        var fromUtc = from.ToUniversalTime();
        var toUtc = to.ToUniversalTime();
        var adjustments = await PostedQuantityAdjustmentsAsync(_db.FuelTripAdjustments
            .Where(a => a.CreatedAt >= fromUtc && a.CreatedAt < toUtc), ct);

        // Id 0 is skipped. Products that appear only in adjustments get no line, so their shortage
        // is not reported.
        var productIds = loads.Select(l => l.ProductId)
            .Concat(deliveries.Select(d => d.ProductId))
            .Where(id => id != 0)
            .Distinct()
            .ToList();
        // Products hidden by global query filters still resolve here. An unresolved id falls back
        // to its number as the name.
        var names = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return productIds.Select(pid =>
        {
            var lineLoads = loads.Where(l => l.ProductId == pid).ToList();
            var lineDeliveries = deliveries.Where(d => d.ProductId == pid).ToList();
            var shortage = adjustments.Where(a => a.ProductId == pid && a.Kind == FuelAdjustmentKind.Shortage).Sum(a => a.Liters);
            var loaded = lineLoads.Sum(l => l.QuantityLiters);
            var delivered = lineDeliveries.Sum(d => d.QuantityLiters);
            var cost = lineLoads.Sum(l => l.QuantityLiters * l.PurchaseRate);
            // Sales are taken net of tax.
            var revenue = lineDeliveries.Sum(d => d.Net - d.Tax);
            // This is the weighted purchase rate. For example, 1000 L at 2.0 plus 500 L at 2.3
            // gives a cost of 3150, and 3150 / 1500 = 2.1.
            var buy = loaded > 0 ? Math.Round(cost / loaded, 4) : 0m;
            var sell = delivered > 0 ? Math.Round(revenue / delivered, 4) : 0m;
            // Margin per liter needs both quantities above zero; otherwise it is zero.
            return new FuelProductSummaryLineDto(
                pid, names.TryGetValue(pid, out var n) ? n : pid.ToString(),
                loaded, Math.Round(cost, 2), buy, delivered, revenue, sell,
                loaded > 0 && delivered > 0 ? sell - buy : 0m, shortage);
        }).OrderBy(x => x.ProductName).ToList();
    }
}
