/*
 * Lists, fetches, creates, updates and deletes units of measure stored through the EF Core
 * context. Reads project straight into UnitDto inside the query, taking the base unit's name
 * through the navigation property. On create, the unit code comes from the numbering service when
 * a "Unit" format exists and is enabled; otherwise the caller's code is used. Delete refuses while
 * any product or other unit still refers to the unit.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class UnitService : IUnitService
{
    private readonly RetailPosDbContext _db;
    private readonly INumberingService _numberingService;

    public UnitService(RetailPosDbContext db, INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    /// <summary>
    /// The BaseUnit null check makes BaseUnitName null for units that have no base unit, instead of
    /// failing on the navigation.
    /// </summary>
    public async Task<IReadOnlyList<UnitDto>> GetAllAsync(CancellationToken ct = default)
        => await _db.Units.AsNoTracking().OrderBy(u => u.Name)
            .Select(u => new UnitDto(u.Id, u.Code, u.Name, u.Abbreviation, u.BaseUnitId,
                u.BaseUnit != null ? u.BaseUnit.Name : null, u.ConversionRate, u.DecimalPlaces,
                u.UnitType.ToString(), u.UseInSales, u.UseInPurchase, u.IconPath, u.Notes, u.IsActive))
            .ToListAsync(ct);

    /// <summary>
    /// FirstOrDefaultAsync yields null when no unit has this id; no exception is thrown here.
    /// </summary>
    public async Task<UnitDto> GetByIdAsync(int id, CancellationToken ct = default)
        => await _db.Units.AsNoTracking().Where(u => u.Id == id)
            .Select(u => new UnitDto(u.Id, u.Code, u.Name, u.Abbreviation, u.BaseUnitId,
                u.BaseUnit != null ? u.BaseUnit.Name : null, u.ConversionRate, u.DecimalPlaces,
                u.UnitType.ToString(), u.UseInSales, u.UseInPurchase, u.IconPath, u.Notes, u.IsActive))
            .FirstOrDefaultAsync(ct);

    public async Task<int> CreateAsync(UpsertUnitDto dto, CancellationToken ct = default)
    {
        // Both conditions must hold: with no format, or a format that is disabled, dto.Code is
        // used as given. Otherwise dto.Code is ignored and the next number is generated and
        // consumed.
        var format = await _numberingService.GetFormatAsync("Unit", ct);
        var code = format is not null && format.IsEnabled
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("Unit", ct)
            : dto.Code;

        var entity = new Unit
        {
            Code = code,
            Name = dto.Name,
            Abbreviation = dto.Abbreviation,
            BaseUnitId = dto.BaseUnitId,
            ConversionRate = dto.ConversionRate,
            DecimalPlaces = dto.DecimalPlaces,
            UnitType = Enum.Parse<UnitType>(dto.UnitType),
            UseInSales = dto.UseInSales,
            UseInPurchase = dto.UseInPurchase,
            IconPath = dto.IconPath,
            Notes = dto.Notes,
            IsActive = dto.IsActive
        };
        _db.Units.Add(entity);
        await _db.SaveChangesAsync(ct);
        return entity.Id;
    }

    public async Task UpdateAsync(int id, UpsertUnitDto dto, CancellationToken ct = default)
    {
        var entity = await _db.Units.FirstOrDefaultAsync(u => u.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Unit {id} not found.");
        // The code is always copied from the DTO here; the numbering service is consulted only on
        // create.
        entity.Code = dto.Code;
        entity.Name = dto.Name;
        entity.Abbreviation = dto.Abbreviation;
        entity.BaseUnitId = dto.BaseUnitId;
        entity.ConversionRate = dto.ConversionRate;
        entity.DecimalPlaces = dto.DecimalPlaces;
        entity.UnitType = Enum.Parse<UnitType>(dto.UnitType);
        entity.UseInSales = dto.UseInSales;
        entity.UseInPurchase = dto.UseInPurchase;
        entity.IconPath = dto.IconPath;
        entity.Notes = dto.Notes;
        entity.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Units.FirstOrDefaultAsync(u => u.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Unit {id} not found.");

        // IgnoreQueryFilters widens the check to rows that global query filters would normally
        // hide. A product is counted if it refers to this unit in any of its three unit columns.
        var inUse = await _db.Products.IgnoreQueryFilters()
            .AnyAsync(p => p.BaseUnitId == id || p.SalesUnitId == id || p.PurchaseUnitId == id, ct);
        if (inUse) throw new InvalidOperationException("This unit is still used as a product's base, sales, or purchase unit - reassign those products first.");

        // This blocks deleting a unit that another unit names as its base, which would otherwise
        // leave that unit pointing at a missing row.
        var hasDependents = await _db.Units.IgnoreQueryFilters().AnyAsync(u => u.BaseUnitId == id, ct);
        if (hasDependents) throw new InvalidOperationException("Another unit still converts from this one - reassign or delete that unit first.");

        _db.Units.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }
}
