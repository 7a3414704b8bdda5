/*
 * Serves the tax rate client interface in-process. Listing awaits the tax rate service and copies
 * its result into a new List, while create, update and delete return the service's task directly
 * with the same id, DTO and token.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectTaxRateApiClient : ITaxRateApiClient
{
    private readonly ITaxRateService _service;
    public DirectTaxRateApiClient(ITaxRateService service) { _service = service; }

    public async Task<List<TaxRateDto>> GetAllAsync(CancellationToken ct = default)
        => [.. await _service.GetAllAsync(ct)];

    public Task<int> CreateAsync(UpsertTaxRateDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task UpdateAsync(int id, UpsertTaxRateDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);
}
