/*
 * Contract for maintaining tax rates; create returns the new rate's int id, which update and
 * delete then take.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface ITaxRateService
{
    Task<IReadOnlyList<TaxRateDto>> GetAllAsync(CancellationToken ct = default);
    Task<int> CreateAsync(UpsertTaxRateDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertTaxRateDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
