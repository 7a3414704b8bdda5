/*
 * Reads pump-operation data without saving anything: fleet discount rates with customer and
 * product names, fuel products held in active tanks with their current price, and closed shifts
 * whose cash count is still unposted. Every query is no-tracking. The variance query first
 * collects the ids of already-posted shifts and then filters shifts against them.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpOperationsService : IPumpOperationsService
{
    /// <summary>
    /// The product name comes from a correlated subquery on Products, so a rate whose product id
    /// matches no product gets a null name.
    /// </summary>
    public async Task<IReadOnlyList<FleetRateDto>> GetFleetRatesAsync(CancellationToken ct = default) =>
        await _db.FleetRates.AsNoTracking().OrderBy(r => r.Customer.Name)
            .Select(r => new FleetRateDto(r.Id, r.CustomerId, r.Customer.Name,
                r.ProductId, _db.Products.Where(p => p.Id == r.ProductId).Select(p => p.Name).FirstOrDefault(), r.DiscountPerLiter, r.IsActive,
                r.CreditVehicleId, r.FixedPricePerLiter))
            .ToListAsync(ct);

    // Selectable fuel products (those that have active tanks) with their current fuel price.
    public async Task<IReadOnlyList<FuelProductPriceDto>> GetFuelProductPricesAsync(CancellationToken ct = default)
    {
        // Distinct on id and name turns several active tanks of one product into one entry.
        var products = await _db.Tanks.AsNoTracking().Where(t => t.IsActive)
            .Select(t => new { t.ProductId, t.Product.Name }).Distinct().ToListAsync(ct);
        var result = new List<FuelProductPriceDto>();
        // Prices are fetched one product at a time, in name order, with one fuel-service call
        // each.
        foreach (var p in products.OrderBy(p => p.Name))
            result.Add(new FuelProductPriceDto(p.ProductId, p.Name,
                await _fuel.GetCurrentFuelPriceAsync(p.ProductId, ct)));
        return result;
    }

    // Closed shifts with a cash variance that has not been posted as an attendant cash entry yet.
    public async Task<IReadOnlyList<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default)
    {
        // Any cash entry linked to a shift counts as posted, whatever its amount.
        var postedShiftIds = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.ShiftSessionId != null)
            .Select(e => e.ShiftSessionId!.Value).Distinct().ToListAsync(ct);

        var shifts = await _db.ShiftSessions.AsNoTracking().Include(s => s.User)
            .Where(s => s.Status == ShiftStatus.Closed
                && s.ClosingCashCounted != null
                && s.ClosingCashExpected != null
                && s.ClosingCashCounted != s.ClosingCashExpected
                && !postedShiftIds.Contains(s.Id))
            .OrderByDescending(s => s.ClosedAt)
            .ToListAsync(ct);

        // A shift with no loaded user gets an empty name. For example, expected 500 and counted
        // 480 passes the filter.
        return shifts.Select(s => new ShiftVarianceToPostDto(s.Id, s.UserId, s.User?.FullName ?? string.Empty,
                s.OpenedAt, s.ClosedAt, s.ClosingCashExpected!.Value, s.ClosingCashCounted!.Value, s.CashVariance!.Value))
            .ToList();
    }
}
