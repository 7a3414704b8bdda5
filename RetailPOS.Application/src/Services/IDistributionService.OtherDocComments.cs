using System;
using System.Collections.Generic;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Order-booker back-end: route master, the outlet master, the booker's day
/// plan, the pending booked-order queue the back office approves into real
/// sales, and the three Distribution reports.
/// </summary>
public interface IDistributionService
{
    // ── Routes ──
    Task<IReadOnlyList<RouteDto>> GetRoutesAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the new route id; outlets are linked to it through AssignOutletToRouteAsync.
    /// </summary>
    Task<int> CreateRouteAsync(UpsertRouteDto dto, CancellationToken ct = default);
    Task UpdateRouteAsync(int id, UpsertRouteDto dto, CancellationToken ct = default);
    /// <summary>
    /// Outlets may still point at the route, since the outlet's route id can be null.
    /// </summary>
    Task DeleteRouteAsync(int id, CancellationToken ct = default);

    // ── Outlet master ──
    /// <summary>Outlets, optionally filtered by <paramref name="routeId"/>.</summary>
    Task<IReadOnlyList<OutletDto>> GetOutletsAsync(int? routeId, CancellationToken ct = default);
    /// <summary>
    /// A null routeId leaves the outlet with no route.
    /// </summary>
    Task AssignOutletToRouteAsync(int customerId, int? routeId, CancellationToken ct = default);

    // ── Order booker ──
    Task<IReadOnlyList<OrderBookerDto>> GetOrderBookersAsync(CancellationToken ct = default);
    /// <summary>The booker's outlets planned for today.</summary>
    Task<IReadOnlyList<OrderBookerOutletDto>> GetTodaysOutletsForBookerAsync(int orderBookerId, CancellationToken ct = default);

    /// <summary>
    /// Submit an order in the field. Returns the new booked-order id; the back
    /// office approves it into a real Sales Invoice later.
    /// </summary>
    Task<int> CreateBookedOrderAsync(CreateBookedOrderDto dto, CancellationToken ct = default);
    /// <summary>
    /// Bookings not yet approved or rejected; approval turns one into a Sales Invoice.
    /// </summary>
    Task<IReadOnlyList<BookedOrderResultDto>> GetPendingBookedOrdersAsync(CancellationToken ct = default);
    /// <summary>
    /// Unlike the pending queue, this lists bookings in any state whose dates fall in the range.
    /// </summary>
    Task<IReadOnlyList<BookedOrderResultDto>> SearchBookedOrdersAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Converts the booking into a real Sales Invoice.</summary>
    Task<BookedOrderResultDto> ApproveBookedOrderAsync(int bookedOrderId, int warehouseId, int shiftSessionId, CancellationToken ct = default);
    /// <summary>
    /// A rejected booking never becomes a Sales Invoice; the DTO carries the rejection details.
    /// </summary>
    Task RejectBookedOrderAsync(int bookedOrderId, RejectBookedOrderDto dto, CancellationToken ct = default);

    // ── Reports ──
    Task<IReadOnlyList<RouteSalesReportLineDto>> GetRouteSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// The report takes the same date range as the route and outlet reports, so all three can be
    /// run for one period.
    /// </summary>
    Task<IReadOnlyList<OrderBookerPerformanceLineDto>> GetOrderBookerPerformanceReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<IReadOnlyList<OutletSalesReportLineDto>> GetOutletSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
