/*
 * Client contract for sales routes, the outlets on them, order bookers, booked orders and route
 * reports. Every member is asynchronous and takes an optional CancellationToken. A booked order is
 * created, shows up in the pending or searched lists, and is then either approved or rejected.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for the Sales Order Booker module.
/// Wraps the /api/distribution/* server endpoints.
/// </summary>
public interface IDistributionApiClient
{
    // ── Routes ──
    Task<List<RouteDto>> GetRoutesAsync(CancellationToken ct = default);
    /// <summary>
    /// The same UpsertRouteDto is used for both create and update. Create returns an int, and
    /// update and delete address a route by an int id.
    /// </summary>
    Task<int> CreateRouteAsync(UpsertRouteDto dto, CancellationToken ct = default);
    Task UpdateRouteAsync(int id, UpsertRouteDto dto, CancellationToken ct = default);
    Task DeleteRouteAsync(int id, CancellationToken ct = default);

    // ── Outlets (= customers with OutletType + RouteId) ──
    /// <summary>Pass null RouteId to get all outlets not yet assigned to any route.</summary>
    Task<List<OutletDto>> GetOutletsAsync(int? routeId = null, CancellationToken ct = default);
    /// <summary>
    /// The outlet is addressed by its customer id. routeId is nullable here, just as the filter of
    /// GetOutletsAsync is nullable.
    /// </summary>
    Task AssignOutletToRouteAsync(int customerId, int? routeId, CancellationToken ct = default);

    // ── Order Bookers ──
    Task<List<OrderBookerDto>> GetOrderBookersAsync(CancellationToken ct = default);
    /// <summary>
    /// Today's outlets are looked up for one order booker, keyed by orderBookerId.
    /// </summary>
    Task<List<OrderBookerOutletDto>> GetTodaysOutletsForBookerAsync(int orderBookerId, CancellationToken ct = default);

    // ── Booked orders ──
    Task<int> CreateBookedOrderAsync(CreateBookedOrderDto dto, CancellationToken ct = default);
    Task<List<BookedOrderResultDto>> GetPendingBookedOrdersAsync(CancellationToken ct = default);
    Task<List<BookedOrderResultDto>> SearchBookedOrdersAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default);
    /// <summary>
    /// Approval needs a warehouse id and a shift session id as well as the order id, and it returns
    /// the resulting BookedOrderResultDto. Rejection instead carries its details in a
    /// RejectBookedOrderDto.
    /// </summary>
    Task<BookedOrderResultDto> ApproveBookedOrderAsync(int bookedOrderId, int warehouseId,
        int shiftSessionId, CancellationToken ct = default);
    Task RejectBookedOrderAsync(int bookedOrderId, RejectBookedOrderDto dto, CancellationToken ct = default);

    // ── Reports ──
    Task<List<RouteSalesReportLineDto>> GetRouteSalesReportAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default);
    /// <summary>
    /// Each report takes a fromDate/toDate range and returns its own list of line DTOs.
    /// </summary>
    Task<List<OrderBookerPerformanceLineDto>> GetOrderBookerPerformanceReportAsync(DateTime fromDate,
        DateTime toDate, CancellationToken ct = default);
    Task<List<OutletSalesReportLineDto>> GetOutletSalesReportAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default);

}
