using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task<int> CreateNozzleAsync(CreateNozzleDto dto, CancellationToken ct)
    {
        // The number is resolved before the duplicate check, so the check compares the same value
        // that will be stored.
        var nozzleNumber = await ResolveCodeAsync(
            entityType: "Nozzle",
            clientSuppliedCode: dto.NozzleNumber,
            ct: ct);

        // Numbers only need to be unique within one pump. Different pumps may reuse a nozzle
        // number.
        var duplicate = await _db.Nozzles.AnyAsync(n => n.PumpId == dto.PumpId && n.NozzleNumber == nozzleNumber, ct);
        if (duplicate)
            throw new InvalidOperationException(
                $"Pump already has a nozzle numbered '{nozzleNumber}'.");

        // A null status or a name that doesn't parse falls back to Available. Enum.TryParse is
        // case-sensitive here and also accepts numeric strings.
        var entity = new Nozzle
        {
            PumpId = dto.PumpId,
            TankId = dto.TankId,
            NozzleNumber = nozzleNumber,
            LastMeterReading = dto.LastMeterReading,
            Status = Enum.TryParse<NozzleStatus>(dto.Status, out var status)
                ? status
                : NozzleStatus.Available
        };

        ApplyMeterSettings(entity, dto);
        _db.Nozzles.Add(entity);
        await _db.SaveChangesAsync(ct);
        // Id is only populated after SaveChangesAsync returns.
        return entity.Id;
    }

    // ------------------------------------------------------------ Fleet rates

    /// <summary>
    /// Returns the discount per litre for a customer + product combination.
    /// Priority: product-specific rate &gt; fleet-wide (null productId) rate.
    /// Returns 0 when no active rate exists.
    /// </summary>
    public async Task<decimal> GetFleetDiscountAsync(int customerId, int productId, CancellationToken ct)
    {
        // Only the customer's active rates are loaded, and only those tied to this product or to
        // no product. The choice between them is then made in memory.
        var rates = await _db.FleetRates.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.IsActive
                     && (r.ProductId == productId || r.ProductId == null))
            .ToListAsync(ct);

        // Prefer product-specific rate; fall back to fleet-wide
        var rate = rates.FirstOrDefault(r => r.ProductId == productId)
                ?? rates.FirstOrDefault(r => r.ProductId == null);

        // When neither kind of rate matches, the result is no discount rather than an error.
        return rate?.DiscountPerLiter ?? 0m;
    }

    // ------------------------------------------------------------ Pricing helper

    /// <summary>
    /// Reads the VAT mode from ZATCA settings and the product tax rate, then
    /// returns that rate together with whether prices include VAT.
    /// Returns a zero rate when no settings exist or VAT is disabled.
    /// </summary>
    private static async Task<(decimal taxRate, bool pricesIncludeVat)> GetTaxInfoAsync(
        RetailPosDbContext db, int productId, CancellationToken ct)
    {
        var settings = await db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct);

        // When VAT is disabled the product simply has no tax — returns zero.
        if (settings is null || (!settings.IsEnabled && !settings.PricesIncludeVat))
            return (0m, false);

        // Reached when VAT is enabled or prices are VAT-inclusive. A missing product or a product
        // without a tax rate yields a 0 rate, not an error.
        var productRate = await db.Products.AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => p.TaxRate != null ? p.TaxRate.Rate : 0m)
            .FirstOrDefaultAsync(ct);

        // The inclusive flag is passed through so callers can tell whether the rate must be backed
        // out of the price or added on top of it.
        return (productRate, settings.PricesIncludeVat);
    }

    // ------------------------------------------------------------ Credit accounts

#if LEGACY_DUPLICATE // repeat of FuelStationService.CreditDrivers.cs
    public async Task<IReadOnlyList<CreditDriverDto>> GetCreditDriversAsync(CancellationToken ct)
    {
        // A driver without a vehicle gets a null plate number instead of being dropped.
        var drivers = await _db.CreditDrivers
            .AsNoTracking()
            .Include(d => d.Customer)
            .Include(d => d.CreditVehicle)
            .OrderBy(d => d.Name)
            .Select(d => new CreditDriverDto(
                d.Id,
                d.CustomerId,
                d.Customer.Name,
                d.CreditVehicleId,
                d.CreditVehicle != null ? d.CreditVehicle.PlateNumber : null,
                d.Name,
                d.CnicOrLicenseNo,
                d.Phone,
                d.IsActive))
            .ToListAsync(ct);
        return drivers;
    }
#endif

#if LEGACY_DUPLICATE // other version; FuelStationService.DipChartsAndVehicles.cs carries the code and limits
    public async Task<IReadOnlyList<CreditVehicleDto>> GetCreditVehiclesAsync(CancellationToken ct)
    {
        // Sorted by customer name first, so each customer's vehicles stay grouped and ordered by
        // plate.
        var vehicles = await _db.CreditVehicles
            .AsNoTracking()
            .Include(v => v.Customer)
            .OrderBy(v => v.Customer.Name)
            .ThenBy(v => v.PlateNumber)
            .Select(v => new CreditVehicleDto(
                v.Id,
                v.CustomerId,
                v.Customer.Name,
                v.PlateNumber,
                v.VehicleType,
                v.Notes,
                v.IsActive))
            .ToListAsync(ct);

        return vehicles;
    }
#endif
}
