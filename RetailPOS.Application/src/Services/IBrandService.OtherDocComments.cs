/*
 * Declares async brand listing, lookup by id, creation returning an int, and update and delete by
 * int id, all cancellable.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Brand management.
/// </summary>
public interface IBrandService
{
    Task<IReadOnlyList<BrandDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a null.
    /// </summary>
    Task<BrandDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
