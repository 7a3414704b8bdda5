/*
 * Declares async category listing, lookup by id, creation returning an int, and update and delete
 * by int id, all cancellable.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface ICategoryService
{
    Task<IReadOnlyList<CategoryDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must check.
    /// </summary>
    Task<CategoryDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertCategoryDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertCategoryDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
