/*
 * Lists, reads, creates, updates and deletes brands through the database context. Reads are
 * untracked and project each brand into a BrandDto with its product count. Create and update share
 * one validation step that rejects a taken code or name. Create first fills a blank code from the
 * auto-code sequence, while update keeps the stored code. Delete refuses while any product still
 * points at the brand.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Backing service for the Brands list/maintenance screen.</summary>
public class BrandService : IBrandService
{
    private readonly RetailPosDbContext _db;

    public BrandService(RetailPosDbContext db) => _db = db;

    /// <summary>
    /// Brands come back ordered by DisplayOrder, and Products.Count is computed inside the query,
    /// so no products are loaded.
    /// </summary>
    public async Task<IReadOnlyList<BrandDto>> GetAllAsync(CancellationToken ct = default) =>
        await _db.Brands.AsNoTracking().OrderBy(b => b.DisplayOrder).Select(b => new BrandDto(b.Id, b.Code, b.Name, b.Country, b.Website, b.Description, b.DefaultTaxRateId, b.LogoPath, b.DisplayOrder, b.IsActive, b.Products.Count)).ToListAsync(ct);

    public async Task<BrandDto?> GetByIdAsync(int id, CancellationToken ct = default) =>
        await _db.Brands.AsNoTracking().Where(b => b.Id == id).Select(b => new BrandDto(b.Id, b.Code, b.Name, b.Country, b.Website, b.Description, b.DefaultTaxRateId, b.LogoPath, b.DisplayOrder, b.IsActive, b.Products.Count)).FirstOrDefaultAsync(ct);

    /// <summary>
    /// excludeId lets an update skip its own row. When it is null, 0 is compared, so only a row
    /// with id 0 would be skipped.
    /// </summary>
    private async Task ValidateBrandAsync(UpsertBrandDto dto, int? excludeId, CancellationToken ct)
    {
        // This check ignores query filters, so a code held by a brand hidden by those filters
        // still counts as taken.
        var codeTaken = await _db.Brands.IgnoreQueryFilters().AnyAsync(b => b.Code == dto.Code && b.Id != (excludeId ?? 0), ct);
        if (codeTaken) throw new InvalidOperationException("Brand code \"" + dto.Code + "\" is already in use.");

        // This check keeps the query filters, so a name held only by a filtered-out brand does not
        // block reuse.
        var nameTaken = await _db.Brands.AnyAsync(b => b.Name == dto.Name && b.Id != (excludeId ?? 0), ct);
        if (nameTaken) throw new InvalidOperationException("A brand named \"" + dto.Name + "\" already exists.");
    }

    public async Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Code))
        {
            // AutoCodes.NextAsync builds the code from every stored code, filtered ones included,
            // using the "BR-" prefix and 3. The result still goes through the uniqueness checks
            // below.
            dto = dto with { Code = await AutoCodes.NextAsync(_db.Brands.IgnoreQueryFilters().Select(b => b.Code), "BR-", 3, ct) };
        }
        await ValidateBrandAsync(dto, null, ct);

        var entity = new Brand
        {
            Code = dto.Code,
            Name = dto.Name,
            Country = dto.Country,
            Website = dto.Website,
            Description = dto.Description,
            DefaultTaxRateId = dto.DefaultTaxRateId,
            LogoPath = dto.LogoPath,
            DisplayOrder = dto.DisplayOrder,
            IsActive = dto.IsActive,
        };
        _db.Brands.Add(entity);
        await _db.SaveChangesAsync(ct);
        // The Id is read after saving, once the store has filled it in.
        return entity.Id;
    }

    public async Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default)
    {
        // The entity is loaded with tracking, so the assignments below are persisted by
        // SaveChangesAsync without an explicit Update call.
        var entity = await _db.Brands.FirstOrDefaultAsync(b => b.Id == id, ct)
            ?? throw new KeyNotFoundException($"Brand {id} not found.");

        // Keep the existing code if the form leaves it blank.
        if (string.IsNullOrWhiteSpace(dto.Code)) dto = dto with { Code = entity.Code };
        // Validation runs after the blank code is replaced, so the stored code is what gets
        // checked. Passing id keeps the brand from clashing with itself.
        await ValidateBrandAsync(dto, id, ct);

        entity.Code = dto.Code;
        entity.Name = dto.Name;
        entity.Country = dto.Country;
        entity.Website = dto.Website;
        entity.Description = dto.Description;
        entity.DefaultTaxRateId = dto.DefaultTaxRateId;
        entity.LogoPath = dto.LogoPath;
        entity.DisplayOrder = dto.DisplayOrder;
        entity.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Brands.FirstOrDefaultAsync(b => b.Id == id, ct)
            ?? throw new KeyNotFoundException($"Brand {id} not found.");

        // IgnoreQueryFilters - count archived/inactive products too, since they
        // still reference this brand and would leave the delete to error on the FK.
        var hasProducts = await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.BrandId == id, ct);
        if (hasProducts)
            throw new InvalidOperationException("This brand still has products assigned to it - reassign or delete those products first.");

        // Removal only happens once no product of any filter state still references this brand.
        _db.Brands.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }
}
