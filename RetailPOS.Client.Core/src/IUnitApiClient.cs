/*
 * Unit calls: list all units, create one and get back an int, and update or delete by id.
 * UpsertUnitDto serves both create and update.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IUnitApiClient
{
    Task<List<UnitDto>> GetAllAsync(CancellationToken ct = default);
    Task<int> CreateAsync(UpsertUnitDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertUnitDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
