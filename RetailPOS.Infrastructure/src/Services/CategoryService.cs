/*
 * Serves the category screens through EF Core. Reads project categories into DTOs carrying the
 * parent's name and a product count. Writes pass validation before Apply copies the DTO onto an
 * entity and SaveChangesAsync stores it. Create fills a blank code and Update keeps the stored
 * one; both then run ValidateAsync, which requires a name, rejects a code or name already in use
 * and, on update, rejects a parent chain that leads back to the category. Delete refuses while
 * products or sub-categories still point at the category. Failures surface as
 * InvalidOperationException or KeyNotFoundException.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Backing service for the Categories list/maintenance screen.</summary>
public class CategoryService : ICategoryService
{
    private readonly RetailPosDbContext _db;

    public CategoryService(RetailPosDbContext db) => _db = db;

    public async Task<IReadOnlyList<CategoryDto>> GetAllAsync(CancellationToken ct = default) =>
        await Project(_db.Categories.AsNoTracking().OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name)).ToListAsync(ct);

    public async Task<CategoryDto?> GetByIdAsync(int id, CancellationToken ct = default) =>
        await Project(_db.Categories.AsNoTracking().Where(c => c.Id == id)).FirstOrDefaultAsync(ct);

    /// <summary>
    /// The parent name and product count are subqueries inside the projection, so EF Core runs them
    /// within the same SQL query, and a missing parent yields a null name. The count goes through
    /// Products without IgnoreQueryFilters, unlike the check in DeleteAsync.
    /// </summary>
    private IQueryable<CategoryDto> Project(IQueryable<Category> q) =>
        q.Select(c => new CategoryDto(c.Id, c.Code, c.Name, c.ParentCategoryId,
            _db.Categories.Where(p => p.Id == c.ParentCategoryId).Select(p => p.Name).FirstOrDefault(),
            c.DefaultTaxRateId, c.IconPath, c.Description, c.DisplayOrder, c.IsActive,
            _db.Products.Count(p => p.CategoryId == c.Id)));

    private async Task ValidateAsync(UpsertCategoryDto dto, int? excludeId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Category name is required.");
        // On create excludeId is null, so the test reads Id != 0 and covers every stored row with
        // a non-zero id. On update it skips the row being edited, so keeping its own code or name
        // passes.
        if (await _db.Categories.AnyAsync(c => c.Code == dto.Code && c.Id != (excludeId ?? 0), ct))
            throw new InvalidOperationException("Category code \"" + dto.Code + "\" is already in use.");
        if (await _db.Categories.AnyAsync(c => c.Name == dto.Name && c.Id != (excludeId ?? 0), ct))
            throw new InvalidOperationException("A category named \"" + dto.Name + "\" already exists.");
        // Only updates are checked, because a category being created has no id yet for any chain
        // to reach.
        if (excludeId is { } self && dto.ParentCategoryId is not null)
        {
            // Walking up from the new parent must never reach the category itself.
            var parents = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.ParentCategoryId, ct);
            // Follows parent links from the proposed parent until an id has no entry or no parent,
            // where GetValueOrDefault gives null. With 3 under 2 and 2 under 1, making 1 a child
            // of 3 visits 3, 2, then 1 and throws. Naming the category as its own parent throws at
            // once.
            for (int? p = dto.ParentCategoryId; p is { } id; p = parents.GetValueOrDefault(id))
                if (id == self) throw new InvalidOperationException("A category can't sit under itself or one of its own sub-categories.");
        }
    }

    public async Task<int> CreateAsync(UpsertCategoryDto dto, CancellationToken ct = default)
    {
        // A blank code gets the next "CAT-" code, counting hidden categories too.
        if (string.IsNullOrWhiteSpace(dto.Code))
            dto = dto with { Code = await AutoCodes.NextAsync(_db.Categories.IgnoreQueryFilters().Select(c => c.Code), "CAT-", 3, ct) };
        await ValidateAsync(dto, null, ct);

        var entity = new Category();
        Apply(entity, dto);
        _db.Categories.Add(entity);
        await _db.SaveChangesAsync(ct);
        // EF Core fills the generated Id during SaveChangesAsync, so it is read only afterwards.
        return entity.Id;
    }

    public async Task UpdateAsync(int id, UpsertCategoryDto dto, CancellationToken ct = default)
    {
        var entity = await _db.Categories.FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new KeyNotFoundException($"Category {id} not found.");
        // A blank code keeps the stored one, so updates never draw a new auto code.
        if (string.IsNullOrWhiteSpace(dto.Code)) dto = dto with { Code = entity.Code };
        await ValidateAsync(dto, id, ct);
        Apply(entity, dto);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Categories.FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new KeyNotFoundException($"Category {id} not found.");
        // Hidden products still reference the category, so they count too.
        if (await _db.Products.IgnoreQueryFilters().AnyAsync(p => p.CategoryId == id, ct))
            throw new InvalidOperationException("This category still has products assigned to it - reassign or delete those products first.");
        // Sub-categories are checked after products, so a category with both reports its products
        // first.
        if (await _db.Categories.AnyAsync(c => c.ParentCategoryId == id, ct))
            throw new InvalidOperationException("This category has sub-categories - move or delete them first.");
        _db.Categories.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    private static void Apply(Category entity, UpsertCategoryDto dto)
    {
        entity.Code = dto.Code;
        entity.Name = dto.Name.Trim();
        entity.ParentCategoryId = dto.ParentCategoryId;
        entity.DefaultTaxRateId = dto.DefaultTaxRateId;
        entity.IconPath = dto.IconPath;
        entity.Description = dto.Description;
        entity.DisplayOrder = dto.DisplayOrder;
        entity.IsActive = dto.IsActive;
    }
}
