/*
 * Builds list items for a chosen set of fuel trips: a no-tracking query projects each trip with
 * its tanker, driver, supplier and invoice fields, balances are computed for the same ids, and the
 * two are joined in memory by trip id, newest-loaded first.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    /// <summary>
    /// Ids that match no trip are dropped, duplicate ids still yield one row per trip, and an empty
    /// list returns an empty result.
    /// </summary>
    public async Task<IReadOnlyList<FuelTripListItemDto>> GetTripsByIdsAsync(
        List<int> ids, CancellationToken ct)
    {
        // A trip without a driver gets an empty driver name instead of null.
        var rows = await _db.FuelTrips
            .AsNoTracking()
            .Where(t => ids.Contains(t.Id))
            .Select(t => new
            {
                t.Id, t.TripNo, t.LoadedAt, t.Status,
                t.TankerId,
                TankerName = t.Tanker.Name,
                RegistrationNo = t.Tanker.RegistrationNo,
                CapacityLiters = t.Tanker.CapacityLiters,
                DriverName = t.Driver != null ? t.Driver.FullName : "",
                SupplierName = t.Supplier.Name,
                PurchaseInvoiceNo = t.PurchaseInvoice.InvoiceNo,
                t.CompletedAt,
            })
            .ToListAsync(ct);

        var balances = await ComputeBalancesAsync(ids, ct);

        // Each total sums the balance entries keyed by this trip's id, so a trip with no entry
        // gets zero in every column.
        return rows
            .OrderByDescending(t => t.LoadedAt)
            .Select(t => new FuelTripListItemDto(
                t.Id, t.TripNo, t.LoadedAt, t.Status,
                t.TankerId, t.TankerName, t.RegistrationNo, t.CapacityLiters,
                t.DriverName, t.SupplierName, null, t.PurchaseInvoiceNo,
                t.CompletedAt,
                balances.Where(b => b.Key == t.Id).Sum(b => b.Value.TankersInitial),
                balances.Where(b => b.Key == t.Id).Sum(b => b.Value.TankersFill),
                balances.Where(b => b.Key == t.Id).Sum(b => b.Value.Storage),
                balances.Where(b => b.Key == t.Id).Sum(b => b.Value.Arranged),
                balances.Where(b => b.Key == t.Id).Sum(b => b.Value.Stations),
                balances.Where(b => b.Key == t.Id).Sum(b => b.Value.Balance)))
            .ToList();
    }
}
