/*
 * Supplies lookup data for fuel deliveries to customer stations: a station's credit limit, current
 * balance and last delivered rate for a product, the active customers offered as stations, and the
 * active warehouses usable for storage.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    public async Task<FuelStationContextDto> GetStationContextAsync(int customerId, int productId, CancellationToken ct = default)
    {
        // An unknown customer yields the default credit value rather than an error.
        var credit = await _db.Customers.AsNoTracking().Where(c => c.Id == customerId).Select(c => c.CreditLimit).FirstOrDefaultAsync(ct);
        var balance = await _customers.GetCurrentBalanceAsync(customerId, ct);
        // The highest Id stands for the latest delivery, not the newest DeliveredAt.
        var last = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => d.CustomerId == customerId && d.ProductId == productId && d.Status == FuelDeliveryStatus.Delivered)
            .OrderByDescending(d => d.Id)
            .Select(d => new { d.Rate, d.DeliveredAt })
            .FirstOrDefaultAsync(ct);
        // Rate and date stay null when no delivered record exists.
        return new FuelStationContextDto(customerId, balance, credit, last?.Rate, last?.DeliveredAt);
    }

    public async Task<IReadOnlyList<FuelPartyOptionDto>> GetStationsAsync(CancellationToken ct = default)
    {
        return await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .Select(c => new FuelPartyOptionDto(c.Id, c.Code, c.Name))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<FuelWarehouseOptionDto>> GetStorageWarehousesAsync(CancellationToken ct = default)
    {
        // Ignoring query filters means tankers hidden by global filters still keep their
        // warehouses out of the list.
        var tankerWarehouses = await _db.Tankers.IgnoreQueryFilters().Select(t => t.WarehouseId).ToListAsync(ct);
        return await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive && !tankerWarehouses.Contains(w.Id))
            .OrderBy(w => w.Name)
            .Select(w => new FuelWarehouseOptionDto(w.Id, w.Name))
            .ToListAsync(ct);
    }
}
