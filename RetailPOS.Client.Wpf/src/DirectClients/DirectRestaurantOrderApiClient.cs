/*
 * Connects the restaurant order screens to the order service in the same process, forwarding each
 * call with its arguments unchanged. Line and detail edits return the whole order as the service
 * builds it, so the caller receives the full order after each change. Settlement returns a sales
 * invoice result instead of an order.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectRestaurantOrderApiClient : IRestaurantOrderApiClient
{
    private readonly IRestaurantOrderService _service;

    public DirectRestaurantOrderApiClient(IRestaurantOrderService service)
    {
        _service = service;
    }

    public Task<RestaurantOrderDto?> GetOpenOrderForTableAsync(int tableId, CancellationToken ct = default)
        => _service.GetOpenOrderForTableAsync(tableId, ct);

    public Task<RestaurantOrderDto> OpenOrderAsync(OpenRestaurantOrderDto dto, CancellationToken ct = default)
        => _service.OpenOrderAsync(dto, ct);

    public Task<RestaurantOrderDto> AddLineAsync(int orderId, AddRestaurantOrderLineDto dto,
        CancellationToken ct = default) => _service.AddLineAsync(orderId, dto, ct);

    public Task<RestaurantOrderDto> UpdateLineAsync(int orderId, UpdateRestaurantOrderLineDto dto,
        CancellationToken ct = default) => _service.UpdateLineAsync(orderId, dto, ct);

    public Task<RestaurantOrderDto> RemoveLineAsync(int orderId, int lineId, CancellationToken ct = default)
        => _service.RemoveLineAsync(orderId, lineId, ct);

    /// <summary>
    /// There are two overloads for updating order details. This one takes the address, phone and
    /// notes as separate nullable strings, the next one takes a details DTO, and each forwards to
    /// the matching service overload.
    /// </summary>
    public Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, string? deliveryAddress,
        string? customerPhone, string? notes, CancellationToken ct = default)
        => _service.UpdateOrderDetailsAsync(orderId, deliveryAddress, customerPhone, notes, ct);

    public Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, RestaurantOrderDetailsDto details, CancellationToken ct = default)
        => _service.UpdateOrderDetailsAsync(orderId, details, ct);

    /// <summary>
    /// The service's line sequence is awaited and then copied into a new List to fit the
    /// interface's return type.
    /// </summary>
    public async Task<List<RestaurantOrderLineDto>> SendKotAsync(int orderId, CancellationToken ct = default)
        => (await _service.SendKotAsync(orderId, ct)).ToList();

    public Task<SalesInvoiceResultDto> SettleOrderAsync(SettleRestaurantOrderDto dto, CancellationToken ct = default)
        => _service.SettleOrderAsync(dto, ct);

    public Task CancelOrderAsync(int orderId, CancellationToken ct = default)
        => _service.CancelOrderAsync(orderId, ct);
}
