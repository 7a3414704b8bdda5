/*
 * Declares asynchronous list, lookup, create, update and delete calls for categories, keyed by an
 * int id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client contract for category management over the WebAPI.</summary>
public interface ICategoryApiClient
{
    Task<List<CategoryDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a lookup can come back without a category and callers must check
    /// for null.
    /// </summary>
    Task<CategoryDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertCategoryDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertCategoryDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
