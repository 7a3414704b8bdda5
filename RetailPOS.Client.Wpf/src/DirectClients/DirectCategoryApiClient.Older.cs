/*
 * Serves the category client interface in-process by forwarding to the category service. Listing
 * copies the result into a new List, and lookup, create, update and delete return the service's
 * task unchanged.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectCategoryApiClient : ICategoryApiClient
{
    private readonly ICategoryService _service;
    public DirectCategoryApiClient(ICategoryService service) { _service = service; }

    public async Task<List<CategoryDto>> GetAllAsync(CancellationToken ct = default)
        => [.. await _service.GetAllAsync(ct)];

    /// <summary>
    /// The result is nullable and passed straight through; this class adds no handling of its own
    /// for an id that is not found.
    /// </summary>
    public Task<CategoryDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public Task<int> CreateAsync(UpsertCategoryDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task UpdateAsync(int id, UpsertCategoryDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);
}
