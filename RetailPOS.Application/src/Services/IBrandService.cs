/*
 * Brand catalogue contract: list all brands, look up one by id (a nullable result, so it may be
 * absent), create from an upsert DTO returning an int, and update or delete by id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IBrandService
{
    Task<IReadOnlyList<BrandDto>> GetAllAsync(CancellationToken ct = default);
    Task<BrandDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
