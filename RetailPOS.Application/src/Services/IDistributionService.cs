using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Distribution master data: Route catalog + CRUD and the outlet↔route assignment.
/// </summary>
public interface IDistributionService
{
    /// <summary>The full non-deleted route catalog, ordered by name.</summary>
    Task<IReadOnlyList<RouteDto>> GetRoutesAsync(CancellationToken ct = default);
    /// <summary>Creates a route, returning its new Id.</summary>
    Task<int> CreateRouteAsync(UpsertRouteDto dto, CancellationToken ct = default);
    /// <summary>Updates a route by Id.</summary>
    Task UpdateRouteAsync(int id, UpsertRouteDto dto, CancellationToken ct = default);
    /// <summary>Deletes a route by Id.</summary>
    Task DeleteRouteAsync(int id, CancellationToken ct = default);
    /// <summary>Outlets, optionally filtered to one route.</summary>
    Task<IReadOnlyList<OutletDto>> GetOutletsAsync(int? routeId, CancellationToken ct = default);
    /// <summary>Assigns an outlet (customer) to a route; a null route id clears the assignment.</summary>
    Task AssignOutletToRouteAsync(int customerId, int? routeId, CancellationToken ct = default);

    // ----- Visiting Plan -----

    /// <summary>Every Order Booker the visiting plan page can pick.</summary>
    Task<IReadOnlyList<OrderBookerDto>> GetOrderBookersAsync(CancellationToken ct = default);

    /// <summary>
    /// Today's planned outlet list for one Order Booker.
    /// </summary>
    Task<IReadOnlyList<OrderBookerOutletDto>> GetTodaysOutletsForBookerAsync(int orderBookerId, CancellationToken ct = default);

    // ----- Booked Order intake (the booker visit itself — no stock impact) -----

    /// <summary>
    /// Records an Order Booker's visit to an outlet as a booked order.
    /// </summary>
    Task<int> CreateBookedOrderAsync(CreateBookedOrderDto dto, CancellationToken ct = default);

    /// <summary>Booked orders awaiting review.</summary>
    Task<IReadOnlyList<BookedOrderResultDto>> GetPendingBookedOrdersAsync(CancellationToken ct = default);
    /// <summary>Booked orders in [fromDate, toDate].</summary>
    Task<IReadOnlyList<BookedOrderResultDto>> SearchBookedOrdersAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Approves a pending booked order and builds its sales invoice.
    /// </summary>
    Task<BookedOrderResultDto> ApproveBookedOrderAsync(int bookedOrderId, int warehouseId, int shiftSessionId, CancellationToken ct = default);

    /// <summary>Rejects a pending booked order with a remark.</summary>
    Task RejectBookedOrderAsync(int bookedOrderId, RejectBookedOrderDto dto, CancellationToken ct = default);

    /// <summary>
    /// Per route, outlet sales totals over [<paramref name="fromDate"/>, <paramref name="toDate"/>].
    /// </summary>
    Task<IReadOnlyList<RouteSalesReportLineDto>> GetRouteSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Per-Order-Booker performance.</summary>
    Task<IReadOnlyList<OrderBookerPerformanceLineDto>> GetOrderBookerPerformanceReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Per-outlet sales.</summary>
    Task<IReadOnlyList<OutletSalesReportLineDto>> GetOutletSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
