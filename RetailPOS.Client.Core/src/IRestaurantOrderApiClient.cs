/*
 * Runs the table order flow: find or open a table's order, edit its lines and details, send a KOT,
 * then either settle it into a sales invoice or cancel it.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IRestaurantOrderApiClient
{
    /// <summary>
    /// The result is nullable, because a table may have no open order.
    /// </summary>
    Task<RestaurantOrderDto?> GetOpenOrderForTableAsync(int tableId, CancellationToken ct = default);
    Task<RestaurantOrderDto> OpenOrderAsync(OpenRestaurantOrderDto dto, CancellationToken ct = default);
    /// <summary>
    /// Each line edit returns the whole updated order, so the caller can replace its copy in one
    /// step.
    /// </summary>
    Task<RestaurantOrderDto> AddLineAsync(int orderId, AddRestaurantOrderLineDto dto, CancellationToken ct = default);
    Task<RestaurantOrderDto> UpdateLineAsync(int orderId, UpdateRestaurantOrderLineDto dto, CancellationToken ct = default);
    Task<RestaurantOrderDto> RemoveLineAsync(int orderId, int lineId, CancellationToken ct = default);
    Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, string? deliveryAddress, string? customerPhone, string? notes, CancellationToken ct = default);
    /// <summary>
    /// This overload takes a details DTO in place of three separate nullable strings.
    /// </summary>
    Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, RestaurantOrderDetailsDto details, CancellationToken ct = default);
    /// <summary>
    /// Returns the affected lines instead of the whole order.
    /// </summary>
    Task<List<RestaurantOrderLineDto>> SendKotAsync(int orderId, CancellationToken ct = default);
    Task<SalesInvoiceResultDto> SettleOrderAsync(SettleRestaurantOrderDto dto, CancellationToken ct = default);
    Task CancelOrderAsync(int orderId, CancellationToken ct = default);
}
