using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Restaurant table setup and the live floor view.
/// </summary>
public interface IRestaurantTableApiClient
{
    /// <summary>Plans the floor: active tables only, with each table's live occupancy — the
    /// Restaurant Tables home screen that the waiter opens tables from.</summary>
    Task<List<RestaurantTableDto>> GetAllTablesAsync(CancellationToken ct = default);

    /// <summary>Card-management grid — includes deactivated ("Not Required") tables so they
    /// can be reactivated.</summary>
    Task<List<RestaurantTableDto>> GetAllTablesForManagementAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the new table's id.
    /// </summary>
    Task<int> CreateTableAsync(UpsertRestaurantTableDto dto, CancellationToken ct = default);
    Task UpdateTableAsync(int id, UpsertRestaurantTableDto dto, CancellationToken ct = default);
    /// <summary>
    /// Deactivated tables stay listed for management so they can be reactivated.
    /// </summary>
    Task DeleteTableAsync(int id, CancellationToken ct = default);
}
