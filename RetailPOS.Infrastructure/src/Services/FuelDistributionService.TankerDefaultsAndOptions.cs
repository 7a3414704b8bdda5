/*
 * Fills in missing tanker fields before a save and builds option lists for depot, driver and
 * fuel-product pickers. FillTankerDefaultsAsync runs in a fixed order: the code is settled first
 * because the name and registration copy it. The option queries read without tracking.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
    public async Task<UpsertTankerDto> FillTankerDefaultsAsync(UpsertTankerDto dto, Tanker? existing, CancellationToken ct = default)
    {
        // An edit keeps the existing tanker's code; a new tanker gets a generated "TK-" code only
        // when the code is optional, and otherwise stays blank. Query filters are bypassed so
        // filtered-out tankers' codes are also considered.
        if (string.IsNullOrWhiteSpace(dto.Code))
        {
            if (existing is not null)
                dto = dto with { Code = existing.Code };
            else if (await IsOptionalAsync("Tanker.Code", ct))
                dto = dto with { Code = await AutoCodes.NextAsync(_db.Tankers.IgnoreQueryFilters().Select(t => t.Code), "TK-", 3, ct) };
        }

        // Name falls back to the code, gated on the "Tanker.Code" setting.
        if (string.IsNullOrWhiteSpace(dto.Name) && !string.IsNullOrWhiteSpace(dto.Code) &&
            await IsOptionalAsync("Tanker.Code", ct))
            dto = dto with { Name = dto.Code! };

        if (string.IsNullOrWhiteSpace(dto.RegistrationNo) && !string.IsNullOrWhiteSpace(dto.Code) &&
            await IsOptionalAsync("Tanker.Registration", ct))
            dto = dto with { RegistrationNo = dto.Code };

        // An assistant equal to the driver is cleared; a null assistant is left as is.
        if (dto.AssistantEmployeeId is { } a && a == dto.DriverEmployeeId)
            dto = dto with { AssistantEmployeeId = null };

        return dto;
    }

    /// <summary>
    /// Depots are the active suppliers, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<FuelPartyOptionDto>> GetDepotsAsync(CancellationToken ct = default)
        => await _db.Suppliers.AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.Name)
            .Select(s => new FuelPartyOptionDto(s.Id, s.Code, s.Name))
            .ToListAsync(ct);

    public async Task<IReadOnlyList<FuelDriverOptionDto>> GetDriversAsync(CancellationToken ct = default)
    {
        var users = await _db.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .Select(e => new FuelDriverOptionDto(e.Id, e.FullName, e.Phone, e.IsDeliveryDriver))
            .ToListAsync(ct);
        // Sorted in memory: delivery drivers first, then by name.
        return users
            .OrderByDescending(e => e.IsDeliveryDriver)
            .ThenBy(e => e.Name)
            .ToList();
    }

    public async Task<IReadOnlyList<FuelProductOptionDto>> GetFuelProductsAsync(CancellationToken ct = default)
    {
        // Only active non-service products; a product without a tax rate reports 0.
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.TaxRate)
            .Where(p => p.IsActive && !p.IsService)
            .Select(p => new { p.Id, p.Code, p.Name, p.SalePrice, p.CostPrice, Tax = p.TaxRate != null ? p.TaxRate.Rate : 0m })
            .ToListAsync(ct);
        // Takes the first settings row; with no row, prices count as excluding VAT, and the same
        // flag goes on every option.
        var includeVat = await _db.ZatcaSettings.AsNoTracking()
            .Select(s => (bool?)s.PricesIncludeVat)
            .FirstOrDefaultAsync(ct) ?? false;

        return products
            .OrderBy(p => p.Name)
            .Select(p => new FuelProductOptionDto(
                p.Id,
                p.Code,
                p.Name,
                p.SalePrice,
                p.CostPrice,
                p.Tax,
                includeVat))
            .ToList();
    }
}
