/*
 * Category contract with the same shape as the brand service: one upsert DTO serves both create
 * and update, lookup by id may return null, and every call accepts a cancellation token.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface ICategoryService
{
    Task<IReadOnlyList<CategoryDto>> GetAllAsync(CancellationToken ct = default);
    Task<CategoryDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertCategoryDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertCategoryDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
