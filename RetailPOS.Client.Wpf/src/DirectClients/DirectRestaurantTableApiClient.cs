/*
 * Forwards restaurant table calls to the table service in process, with no state or checks of its
 * own. The two list methods await the service and copy its results into new Lists, and create
 * returns the service's int unchanged.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectRestaurantTableApiClient : IRestaurantTableApiClient
{
    private readonly IRestaurantTableService _service;

    public DirectRestaurantTableApiClient(IRestaurantTableService service)
    {
        _service = service;
    }

    /// <summary>
    /// Two separate service calls back the two lists, so the service, not this client, decides
    /// which tables each list includes.
    /// </summary>
    public async Task<List<RestaurantTableDto>> GetAllTablesAsync(CancellationToken ct = default)
        => (await _service.GetAllTablesAsync(ct)).ToList();

    public async Task<List<RestaurantTableDto>> GetAllTablesForManagementAsync(CancellationToken ct = default)
        => (await _service.GetAllTablesForManagementAsync(ct)).ToList();

    public Task<int> CreateTableAsync(UpsertRestaurantTableDto dto, CancellationToken ct = default)
        => _service.CreateTableAsync(dto, ct);

    public Task UpdateTableAsync(int id, UpsertRestaurantTableDto dto, CancellationToken ct = default)
        => _service.UpdateTableAsync(id, dto, ct);

    public Task DeleteTableAsync(int id, CancellationToken ct = default)
        => _service.DeleteTableAsync(id, ct);
}
