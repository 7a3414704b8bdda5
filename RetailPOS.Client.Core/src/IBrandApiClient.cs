/*
 * Declares asynchronous list, create, update and delete calls for brands. Create returns an int,
 * while update and delete take an id and return nothing.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client contract for brand/manufacturer management over the WebAPI.</summary>
public interface IBrandApiClient
{
    Task<List<BrandDto>> GetAllAsync(CancellationToken ct = default);
    Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
