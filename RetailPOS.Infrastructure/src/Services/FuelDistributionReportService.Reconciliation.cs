/*
 * Builds fuel reconciliation rows in two passes and returns them as one list. The first pass loads
 * each matching trip with its per-product balances and emits one row per balance; for open trips
 * it compares live stock in the tanker's warehouse with the trip's remaining liters. The second
 * pass scans the other tankers for any product with nonzero stock and reports that stock as wholly
 * unreconciled. Both passes apply the optional tanker and product filters.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

using Status = RetailPOS.Domain.Entities.FuelTripStatus;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Reconciliation report (loaded vs delivered vs returned vs remaining),
/// calculated from the trip balances + effective stock - nothing cached.
/// </summary>
public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelReconciliationLineDto>> GetReconciliationAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var (from, to) = Range(filter);

        // Cancelled trips are always excluded. Open trips are kept whatever their date; only
        // completed trips must have LoadedAt within [from, to).
        var trips = await _db.FuelTrips.AsNoTracking()
            .Where(t => t.Status != Status.Cancelled
                  && (t.Status != Status.Completed || (t.LoadedAt >= from && t.LoadedAt < to)))
            .Where(t => filter.TankerId == null || t.TankerId == filter.TankerId)
            .Select(t => t.Id)
            .ToListAsync(ct);

        var rows = new List<FuelReconciliationLineDto>();
        var tankersWithActiveTrip = new HashSet<int>();
        foreach (var tripId in trips)
        {
            var trip = await _fuel.GetTripAsync(tripId, ct);
            if (trip is null) continue;

            // The DTO carries status as a string, so it is compared against the enum member's
            // name.
            var isOpen = trip.Status != nameof(Status.Completed);
            // Only open trips need the warehouse. Completed trips get 0 and never query stock.
            int whForStock = isOpen ? await _db.Tankers.AsNoTracking()
                .Where(t => t.Id == trip.TankerId)
                .Select(t => t.WarehouseId).FirstAsync(ct) : 0;
            // Tankers recorded here are skipped in the second pass, so their stock is not reported
            // twice.
            if (isOpen) tankersWithActiveTrip.Add(trip.TankerId);

            foreach (var b in trip.Balances.Where(b => filter.ProductId == null || b.ProductId == filter.ProductId))
            {
                // Example: an open trip with 500 liters in the tanker and 480 remaining gives 20
                // unreconciled. A completed trip with 30 remaining gives -30.
                var remaining = isOpen
                    ? await _stock.GetCurrentStockAsync(b.ProductId, whForStock, ct) : 0m;
                rows.Add(new FuelReconciliationLineDto(
                    trip.TripNo, trip.TankerName, b.ProductName,
                    b.LoadedLiters, b.DeliveredLiters, b.ShortageLiters, b.ExcessLiters,
                    b.ReturnedLiters, b.TransferredLiters, b.RemainingLiters,
                    TankerStockLiters: remaining,
                    UnreconciledLiters: remaining - b.RemainingLiters,
                    TripStatus: trip.Status));
            }
        }

        // A tanker with stock but no open trip - stock that must not exist.
        var tankers = await _db.Tankers.AsNoTracking()
            .Where(t => !tankersWithActiveTrip.Contains(t.Id)
                && (filter.TankerId == null || t.Id == filter.TankerId))
            .Select(t => new { t.Name, t.WarehouseId }).ToListAsync(ct);

        foreach (var tanker in tankers)
        {
            // Takes every product ever posted to this warehouse; actual stock is checked per
            // product below.
            var productIds = await _db.StockLedgerEntries.AsNoTracking()
                .Where(s => s.WarehouseId == tanker.WarehouseId)
                .Select(s => s.ProductId).Distinct().ToListAsync(ct);

            var names = await _db.Products.AsNoTracking().IgnoreQueryFilters()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

            foreach (var pid in productIds.Where(pid => filter.ProductId == null || pid == filter.ProductId))
            {
                var qty = await _stock.GetCurrentStockAsync(pid, tanker.WarehouseId, ct);
                // Zero stock is skipped, but negative stock is still reported.
                if (qty == 0) continue;
                rows.Add(new FuelReconciliationLineDto(
                    "-", tanker.Name, names.GetValueOrDefault(pid, "?"),
                    0, 0, 0, 0, 0, 0, 0,
                    TankerStockLiters: qty, UnreconciledLiters: qty, TripStatus: "No active trip"));
            }
        }

        return rows;
    }
}
