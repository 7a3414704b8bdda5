/*
 * Stores and maintains tax rates through the EF Core context, returning them as DTOs ordered by
 * rate. Create and update both pass through one shared validation step before anything is saved.
 * That step rejects rates outside 0 to 100 and names already used by another row. The VAT category
 * text is turned into the enum leniently, falling back to Standard when it cannot be parsed.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class TaxRateService : ITaxRateService
{
    private readonly RetailPosDbContext _db;

    public TaxRateService(RetailPosDbContext db) { _db = db; }

    /// <summary>
    /// Rows are loaded first and mapped afterwards in memory, so the enum's ToString runs in .NET
    /// and not in the query.
    /// </summary>
    public async Task<IReadOnlyList<TaxRateDto>> GetAllAsync(CancellationToken ct = default)
        => (await _db.TaxRates.AsNoTracking().OrderBy(t => t.Rate).ToListAsync(ct))
            .Select(t => new TaxRateDto(t.Id, t.Name, t.Rate, t.IsActive, t.VatCategory.ToString()))
            .ToList();

    private async Task ValidateTaxRateAsync(UpsertTaxRateDto dto, int? excludeId, CancellationToken ct)
    {
        // Both ends are inclusive: 0 and 100 pass, while -0.5 or 100.01 throw.
        if (dto.Rate < 0 || dto.Rate > 100)
            throw new InvalidOperationException("Tax rate must be between 0 and 100.");

        // On update, excludeId keeps the row being edited from clashing with its own name. On
        // create it is null and the comparison uses 0.
        var nameTaken = await _db.TaxRates.AnyAsync(
            t => t.Name == dto.Name && t.Id != (excludeId ?? 0), ct);
        if (nameTaken) throw new InvalidOperationException($"A tax rate named \"{dto.Name}\" already exists.");
    }

    public async Task<int> CreateAsync(UpsertTaxRateDto dto, CancellationToken ct = default)
    {
        await ValidateTaxRateAsync(dto, null, ct);

        var entity = new TaxRate
        {
            Name = dto.Name,
            Rate = dto.Rate,
            IsActive = dto.IsActive,
            VatCategory = ParseVatCategory(dto.VatCategory)
        };
        _db.TaxRates.Add(entity);
        await _db.SaveChangesAsync(ct);
        // The Id is read only after SaveChangesAsync, when EF has filled in the key generated by
        // the database.
        return entity.Id;
    }

    public async Task UpdateAsync(int id, UpsertTaxRateDto dto, CancellationToken ct = default)
    {
        // The row is looked up before validation, so an unknown id reports not-found even when the
        // DTO is also invalid.
        var entity = await _db.TaxRates.FirstOrDefaultAsync(t => t.Id == id, ct)
                     ?? throw new KeyNotFoundException($"TaxRate {id} not found.");

        await ValidateTaxRateAsync(dto, id, ct);

        entity.Name = dto.Name;
        entity.Rate = dto.Rate;
        entity.IsActive = dto.IsActive;
        entity.VatCategory = ParseVatCategory(dto.VatCategory);
        await _db.SaveChangesAsync(ct);
    }

    private static VatCategory ParseVatCategory(string value)
        => Enum.TryParse<VatCategory>(value, out var parsed) ? parsed : VatCategory.Standard;

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.TaxRates.FirstOrDefaultAsync(t => t.Id == id, ct)
                     ?? throw new KeyNotFoundException($"TaxRate {id} not found.");
        _db.TaxRates.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }
}
