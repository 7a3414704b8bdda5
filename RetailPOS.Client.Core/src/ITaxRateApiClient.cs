/*
 * Tax rate calls: list all rates, create one and get back an int, and update or delete by id.
 * UpsertTaxRateDto serves both create and update.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface ITaxRateApiClient
{
    Task<List<TaxRateDto>> GetAllAsync(CancellationToken ct = default);
    Task<int> CreateAsync(UpsertTaxRateDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertTaxRateDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
