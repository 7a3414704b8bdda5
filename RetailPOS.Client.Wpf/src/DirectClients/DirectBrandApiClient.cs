/*
 * Serves the brand client interface in-process. Listing copies the brand service's result into a
 * new List, while create, update and delete return the service's task directly with the same id,
 * DTO and token.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectBrandApiClient : IBrandApiClient
{
    private readonly IBrandService _service;
    public DirectBrandApiClient(IBrandService service) { _service = service; }

    public async Task<List<BrandDto>> GetAllAsync(CancellationToken ct = default)
        => [.. await _service.GetAllAsync(ct)];

    public Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);
}
