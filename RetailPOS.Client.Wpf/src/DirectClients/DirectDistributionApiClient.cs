/*
 * Maps the distribution client interface one-to-one onto the distribution application service.
 * Each method passes its arguments and cancellation token through unchanged. Methods that return
 * collections await the service and copy the result into a new List, while every other method
 * returns the service's task directly.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Direct <see cref="IDistributionApiClient"/> — forwards routes,
/// outlets, order bookers and the order-booking flow to <see cref="IDistributionService"/>
/// in-process.</summary>
public class DirectDistributionApiClient : IDistributionApiClient
{
    /// <summary>
    /// The one dependency, supplied by the container. Every call goes through it and no other state
    /// is kept.
    /// </summary>
    private readonly IDistributionService _service;
    public DirectDistributionApiClient(IDistributionService service) { _service = service; }

    /// <summary>
    /// ToList always builds a new List, even when the service already returns one. Callers can
    /// therefore change the returned list freely.
    /// </summary>
    public async Task<List<RouteDto>> GetRoutesAsync(CancellationToken ct = default)
        => (await _service.GetRoutesAsync(ct)).ToList();

    public Task<int> CreateRouteAsync(UpsertRouteDto dto, CancellationToken ct = default)
        => _service.CreateRouteAsync(dto, ct);

    public Task UpdateRouteAsync(int id, UpsertRouteDto dto, CancellationToken ct = default)
        => _service.UpdateRouteAsync(id, dto, ct);

    public Task DeleteRouteAsync(int id, CancellationToken ct = default)
        => _service.DeleteRouteAsync(id, ct);

    /// <summary>
    /// A null routeId is passed on as-is. What null selects is decided by the service, not here.
    /// </summary>
    public async Task<List<OutletDto>> GetOutletsAsync(int? routeId, CancellationToken ct = default)
        => (await _service.GetOutletsAsync(routeId, ct)).ToList();

    /// <summary>
    /// A null routeId is passed through unchanged. This wrapper gives no meaning of its own to
    /// clearing an assignment.
    /// </summary>
    public Task AssignOutletToRouteAsync(int customerId, int? routeId, CancellationToken ct = default)
        => _service.AssignOutletToRouteAsync(customerId, routeId, ct);

    public async Task<List<OrderBookerDto>> GetOrderBookersAsync(CancellationToken ct = default)
        => (await _service.GetOrderBookersAsync(ct)).ToList();

    public async Task<List<OrderBookerOutletDto>> GetTodaysOutletsForBookerAsync(int orderBookerId, CancellationToken ct = default)
        => (await _service.GetTodaysOutletsForBookerAsync(orderBookerId, ct)).ToList();

    /// <summary>
    /// The integer the service produces is returned unchanged, without being awaited here.
    /// </summary>
    public Task<int> CreateBookedOrderAsync(CreateBookedOrderDto dto, CancellationToken ct = default)
        => _service.CreateBookedOrderAsync(dto, ct);

    public async Task<List<BookedOrderResultDto>> GetPendingBookedOrdersAsync(CancellationToken ct = default)
        => (await _service.GetPendingBookedOrdersAsync(ct)).ToList();

    /// <summary>
    /// The dates are not checked, swapped or trimmed here. A from date after the to date reaches
    /// the service as given.
    /// </summary>
    public async Task<List<BookedOrderResultDto>> SearchBookedOrdersAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.SearchBookedOrdersAsync(fromDate, toDate, ct)).ToList();

    /// <summary>
    /// The warehouse and shift session ids are passed straight to the service. Any checks on them
    /// happen there.
    /// </summary>
    public Task<BookedOrderResultDto> ApproveBookedOrderAsync(int bookedOrderId, int warehouseId, int shiftSessionId, CancellationToken ct = default)
        => _service.ApproveBookedOrderAsync(bookedOrderId, warehouseId, shiftSessionId, ct);

    public Task RejectBookedOrderAsync(int bookedOrderId, RejectBookedOrderDto dto, CancellationToken ct = default)
        => _service.RejectBookedOrderAsync(bookedOrderId, dto, ct);

    /// <summary>
    /// The report lines are materialised into a list with the same date handling as the search
    /// above.
    /// </summary>
    public async Task<List<RouteSalesReportLineDto>> GetRouteSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetRouteSalesReportAsync(fromDate, toDate, ct)).ToList();

    public async Task<List<OrderBookerPerformanceLineDto>> GetOrderBookerPerformanceReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetOrderBookerPerformanceReportAsync(fromDate, toDate, ct)).ToList();

    public async Task<List<OutletSalesReportLineDto>> GetOutletSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetOutletSalesReportAsync(fromDate, toDate, ct)).ToList();
}
