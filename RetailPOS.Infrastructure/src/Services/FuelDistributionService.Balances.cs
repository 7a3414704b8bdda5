/*
 * Builds litre balances for each trip and product from three untracked queries over loads,
 * deliveries and adjustments, each limited to the requested trips. Rows from all three are folded
 * into one dictionary keyed by trip and product through Get, so any pair with at least one row
 * gets an entry. An empty trip list returns an empty dictionary without querying.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    public async Task<Dictionary<(int TripId, int ProductId), Balance>> ComputeBalancesAsync(
        IReadOnlyCollection<int> tripIds, CancellationToken ct = default)
    {
        var result = new Dictionary<(int TripId, int ProductId), Balance>();
        if (tripIds.Count == 0) return result;

        var trips = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.ProductId, l.QuantityLiters, l.PurchaseRate })
            .ToListAsync(ct);
        foreach (var t in trips)
        {
            var b = Get(result, t.FuelTripId, t.ProductId);
            b.Loaded += t.QuantityLiters;
            // Rate is overwritten on each load row, so when a pair has several loads the last row
            // enumerated sets it.
            b.Rate = t.PurchaseRate;
        }

        var deliveries = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId) && d.Status != FuelDeliveryStatus.Cancelled && d.Status != FuelDeliveryStatus.Rejected)
            .Select(d => new { d.FuelTripId, d.ProductId, d.QuantityLiters, d.MeterQuantityLiters, d.Status })
            .ToListAsync(ct);
        foreach (var d in deliveries)
        {
            var b = Get(result, d.FuelTripId, d.ProductId);
            // Delivered and Accepted count as delivered. Any other status left after the filter
            // reserves the larger of declared and metered litres, with a null meter read as zero:
            // 500 declared and 520 metered reserves 520.
            if (d.Status is FuelDeliveryStatus.Delivered or FuelDeliveryStatus.Accepted)
                b.Delivered += d.QuantityLiters;
            else
                b.Reserved += Math.Max(d.QuantityLiters, d.MeterQuantityLiters ?? 0);
        }

        var adjustments = await _db.FuelTripAdjustments.AsNoTracking()
            .Where(a => tripIds.Contains(a.FuelTripId) && a.Status != FuelAdjustmentStatus.Rejected)
            .Select(a => new { a.FuelTripId, a.ProductId, a.Kind, a.QuantityLiters, a.Status })
            .ToListAsync(ct);
        foreach (var a in adjustments)
        {
            var b = Get(result, a.FuelTripId, a.ProductId);
            // Adjustments that are neither Rejected nor Approved reserve their litres, except
            // Excess, which adds nothing until approved.
            if (a.Status != FuelAdjustmentStatus.Approved)
            {
                if (a.Kind != FuelAdjustmentKind.Excess) b.Reserved += a.QuantityLiters;
                continue;
            }
            // An approved adjustment of any kind not listed here changes no total.
            switch (a.Kind)
            {
                case FuelAdjustmentKind.Shortage: b.Shortage += a.QuantityLiters; break;
                case FuelAdjustmentKind.Excess: b.Excess += a.QuantityLiters; break;
                case FuelAdjustmentKind.ReturnToSupplier: b.Returned += a.QuantityLiters; break;
                case FuelAdjustmentKind.CrossTripTransfer: b.Transferred += a.QuantityLiters; break;
            }
        }
        // Pairs appear only if some load, delivery or adjustment row exists for them, so requested
        // trips with no rows are absent.
        return result;
    }

    private static Balance Get(Dictionary<(int, int), Balance> dict, int tripId, int productId)
    {
        var key = (tripId, productId);
        // Creates and stores a zeroed Balance on first access, so callers can add to it without a
        // null check.
        if (!dict.TryGetValue(key, out var value)) dict[key] = value = new Balance();
        return value;
    }
}
