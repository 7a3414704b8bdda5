using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpOperationsService : IPumpOperationsService
{
    /// <summary>
    /// Newest postings come first.
    /// </summary>
    public async Task<IReadOnlyList<TankVariancePostingDto>> GetDipVariancePostingsAsync(
        CancellationToken ct = default)
        => await _db.TankVariancePostings.AsNoTracking()
            .OrderByDescending(p => p.AsOf)
            .Select(p => new TankVariancePostingDto(
                p.Id, p.AsOf, p.Product.Name, p.BookLiters, p.DipLiters,
                p.VarianceLiters, p.Amount, p.VoucherNo, p.Notes))
            .ToListAsync(ct);

    public async Task<IReadOnlyList<FleetAccountDto>> GetFleetAccountsAsync(CancellationToken ct = default)
    {
        var overdueDays = await OverdueDaysAsync(ct);
        var fleets = await _db.CreditVehicles.AsNoTracking()
            .GroupBy(v => v.CustomerId)
            .Select(g => new { CustomerId = g.Key, Vehicles = g.Count() })
            .ToListAsync(ct);

        // Only customers that own at least one credit vehicle appear, so the id list drives both
        // lookups below.
        var ids = fleets.Select(c => c.CustomerId).ToList();
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        var lastPays = await _db.CustomerPayments.AsNoTracking()
            .Where(p => ids.Contains(p.CustomerId))
            .GroupBy(p => p.CustomerId)
            .Select(g => new { CustomerId = g.Key, Last = g.Max(p => p.PaymentDate) })
            .ToDictionaryAsync(x => x.CustomerId, x => (DateTime?)x.Last, ct);

        var result = new List<FleetAccountDto>();
        foreach (var f in fleets)
        {
            // A customer with vehicles but no matching customer row is dropped rather than failing
            // the whole list.
            if (!customers.TryGetValue(f.CustomerId, out var c)) continue;
            // Balance and overdue amount are fetched one customer at a time, so a list of N fleets
            // costs 2N extra awaits after the three batched queries.
            var bal = await _customers.GetCurrentBalanceAsync(c.Id, ct);
            var overdue = await FuelStationService.OverdueAmountAsync(_db, _customers, c.Id, overdueDays, ct);
            result.Add(new FleetAccountDto(c.Id, c.Name, c.Phone, f.Vehicles, c.CreditLimit, bal,
                overdue, lastPays.GetValueOrDefault(c.Id), overdueDays));
        }
        // Sorting happens in memory because overdue amount and balance are computed outside the
        // database; ties on overdue fall back to the larger balance.
        return result.OrderByDescending(a => a.OverdueAmount).ThenByDescending(a => a.Balance).ToList();
    }

#if LEGACY_DUPLICATE // other version (CustomerFuelRates); PumpOperationsService.RatesPricesAndShiftVariances.cs reads FleetRates
    /// <summary>
    /// Rates with no customer are excluded; the null-forgiving access relies on that filter.
    /// </summary>
    public async Task<IReadOnlyList<FleetRateDto>> GetFleetRatesAsync(CancellationToken ct = default)
        => await _db.CustomerFuelRates.AsNoTracking()
            .Where(r => r.CustomerId != null)
            .Select(r => new FleetRateDto(r.Id, r.CustomerId!.Value,
                r.Customer!.Name, r.Product.Name, r.WashPrice, r.LubePrice,
                r.MinLiters, r.EffectiveFrom, r.EffectiveTo))
            .ToListAsync(ct);
#endif
}
