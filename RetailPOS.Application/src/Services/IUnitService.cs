/*
 * Contract for maintaining units; create returns an int id, the key that lookup, update and delete
 * all take.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IUnitService
{
    Task<IReadOnlyList<UnitDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing unit.
    /// </summary>
    Task<UnitDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertUnitDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertUnitDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
