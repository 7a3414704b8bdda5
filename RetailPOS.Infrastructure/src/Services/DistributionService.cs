/*
 * Manages routes, the outlets (customers) on them and the employees who book orders on those
 * routes, plus the orders booked in the field and reports over all of these. A booked order is
 * created as Pending by CreateBookedOrderAsync and listed for review. It then leaves Pending once,
 * either by rejection or by approval, and approval turns it into a credit sales invoice through
 * the sales service and texts the outlet. Outlet balances come from the customer service one
 * outlet at a time, and every read of booked orders is shaped by MapToDtoAsync. Date-range methods
 * truncate the end date so that its whole day is included.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Route / outlet / order booker assignment, the Order Booker app's booked order queue + sync, and the Sales Executive "approve into a sales invoice" flow.</summary>
public class DistributionService : IDistributionService
{
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Creates the invoice when a booked order is approved; the booked order then stores the
    /// returned invoice id.
    /// </summary>
    private readonly ISalesService _salesService;
    /// <summary>
    /// Supplies each outlet's current balance, one awaited call per outlet or order.
    /// </summary>
    private readonly ICustomerService _customerService;
    /// <summary>
    /// Supplies the sender label and sends the approval text to the outlet.
    /// </summary>
    private readonly ISmsService _smsService;

    public DistributionService(RetailPosDbContext db, ISalesService salesService, ICustomerService customerService, ISmsService smsService)
    {
        _db = db;
        _salesService = salesService;
        _customerService = customerService;
        _smsService = smsService;
    }

    public async Task<IReadOnlyList<RouteDto>> GetRoutesAsync(CancellationToken ct = default)
    {
        // Counts every customer with a route, active or not, so the count can be larger than the
        // list that GetOutletsAsync returns for the same route.
        var outletCounts = await _db.Customers.AsNoTracking()
            .Where(c => c.RouteId != null)
            .GroupBy(c => c.RouteId!.Value)
            .Select(g => new { RouteId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.RouteId, g => g.Count, ct);

        var routes = await _db.Routes.AsNoTracking().OrderBy(r => r.Name).ToListAsync(ct);

        // A route that no customer points to is absent from the dictionary, so GetValueOrDefault
        // gives it an outlet count of 0.
        return routes.Select(r => new RouteDto(
            r.Id,
            r.Code,
            r.Name,
            r.VisitDays,
            r.IsActive,
            outletCounts.GetValueOrDefault(r.Id))).ToList();
    }

    public async Task<int> CreateRouteAsync(UpsertRouteDto dto, CancellationToken ct = default)
    {
        // Codes must be unique across all routes, inactive ones included.
        if (await _db.Routes.AnyAsync(r => r.Code == dto.Code, ct))
            throw new InvalidOperationException($"Route code \"{dto.Code}\" is already in use.");

        var route = new Route
        {
            Code = dto.Code,
            Name = dto.Name,
            VisitDays = dto.VisitDays,
            IsActive = dto.IsActive,
        };
        _db.Routes.Add(route);
        await _db.SaveChangesAsync(ct);
        // The id is only available here because SaveChangesAsync has stored the new row.
        return route.Id;
    }

    public async Task UpdateRouteAsync(int id, UpsertRouteDto dto, CancellationToken ct = default)
    {
        var route = await _db.Routes.FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new KeyNotFoundException($"Route {id} not found.");

        // Leaves out the route's own id, so saving a route with its current code passes the check.
        if (await _db.Routes.AnyAsync(r => r.Id != id && r.Code == dto.Code, ct))
            throw new InvalidOperationException($"Route code \"{dto.Code}\" is already in use.");

        route.Code = dto.Code;
        route.Name = dto.Name;
        route.VisitDays = dto.VisitDays;
        route.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteRouteAsync(int id, CancellationToken ct = default)
    {
        var route = await _db.Routes.FirstOrDefaultAsync(r => r.Id == id, ct);
        // A missing id is a silent no-op, so deleting the same route twice does not throw.
        if (route is null) return;
        _db.Routes.Remove(route);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<OutletDto>> GetOutletsAsync(int? routeId, CancellationToken ct = default)
    {
        var query = _db.Customers.AsNoTracking()
            .Include(c => c.Route)
            .Where(c => c.IsActive);
        // Without a route id, every active outlet is listed, including those on no route.
        if (routeId.HasValue) query = query.Where(c => c.RouteId == routeId.Value);

        var outlets = await query.OrderBy(c => c.Name).ToListAsync(ct);
        var result = new List<OutletDto>();
        foreach (var o in outlets)
        {
            // Balances are awaited one outlet at a time, so this method makes one extra balance
            // call per outlet returned.
            var balance = await _customerService.GetCurrentBalanceAsync(o.Id, ct);
            result.Add(new OutletDto(o.Id, o.Code, o.Name, o.Address, o.Phone, o.CreditLimit, balance, o.OutletChannel, o.RouteId, o.Route?.Name, o.Latitude, o.Longitude));
        }
        return result;
    }

    public async Task AssignOutletToRouteAsync(int customerId, int? routeId, CancellationToken ct = default)
    {
        var c = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");
        // Passing null takes the outlet off its route.
        c.RouteId = routeId;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<OrderBookerDto>> GetOrderBookersAsync(CancellationToken ct = default)
    {
        // Only employees flagged as order bookers with no leaving date are listed.
        var bookers = await _db.Employees.AsNoTracking()
            .Include(e => e.AssignedRoute)
            .Where(e => e.IsOrderBooker && e.DateOfLeaving == null)
            .OrderBy(e => e.FullName)
            .ToListAsync(ct);
        return bookers.Select(b => new OrderBookerDto(b.Id, b.Code, b.FullName, b.AssignedRouteId, b.AssignedRoute?.Name)).ToList();
    }

    public async Task<IReadOnlyList<OrderBookerOutletDto>> GetTodaysOutletsForBookerAsync(int orderBookerId, CancellationToken ct = default)
    {
        var booker = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == orderBookerId, ct);
        // An unknown booker id and a booker with no assigned route both give an empty list rather
        // than an error.
        if (booker?.AssignedRouteId is null) return new List<OrderBookerOutletDto>();

        // The query uses only the booker's route and the active flag; the route's visit days play
        // no part, so every active outlet on the route is returned.
        var outlets = await _db.Customers.AsNoTracking()
            .Where(c => c.RouteId == booker.AssignedRouteId && c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        var result = new List<OrderBookerOutletDto>();
        foreach (var o in outlets)
        {
            var balance = await _customerService.GetCurrentBalanceAsync(o.Id, ct);
            result.Add(new OrderBookerOutletDto(o.Id, o.Code, o.Name, o.Address, o.CreditLimit, balance));
        }
        return result;
    }

    public async Task<int> CreateBookedOrderAsync(CreateBookedOrderDto dto, CancellationToken ct = default)
    {
        // All checks run before anything is built, so a bad request adds no order and no lines.
        if (dto.Lines.Count == 0) throw new InvalidOperationException("Cannot book an order with no line items.");

        if (!await _db.Customers.AnyAsync(c => c.Id == dto.CustomerId, ct))
            throw new InvalidOperationException($"Outlet {dto.CustomerId} not found - it may have been removed since this device last synced reference data.");

        if (!await _db.Employees.AnyAsync(e => e.Id == dto.OrderBookerId, ct))
            throw new InvalidOperationException($"Order booker {dto.OrderBookerId} not found - re-select your name in the app's settings.");

        foreach (var line in dto.Lines)
        {
            // Each line costs one existence query, and the first failing line stops the whole
            // order; a price of zero is allowed, a quantity of zero is not.
            if (!await _db.Products.AnyAsync(p => p.Id == line.ProductId, ct))
                throw new InvalidOperationException($"Product {line.ProductId} not found - it may have been removed since this device last synced reference data.");
            if (line.Qty <= 0 || line.UnitPrice < 0)
                throw new InvalidOperationException($"Product {line.ProductId}: quantity must be greater than zero, and price cannot be negative.");
        }

        var order = new BookedOrder
        {
            CustomerId = dto.CustomerId,
            OrderBookerId = dto.OrderBookerId,
            BookedAt = dto.BookedAt,
            Status = BookedOrderStatus.Pending,
        };
        foreach (var line in dto.Lines)
        {
            order.Lines.Add(new BookedOrderLine
            {
                ProductId = line.ProductId,
                Qty = line.Qty,
                UnitId = line.UnitId,
                UnitPrice = line.UnitPrice,
            });
        }

        // Adding the order also adds its lines, and one SaveChangesAsync stores the order and all
        // its lines together.
        _db.BookedOrders.Add(order);
        await _db.SaveChangesAsync(ct);
        return order.Id;
    }

    public async Task<IReadOnlyList<BookedOrderResultDto>> GetPendingBookedOrdersAsync(CancellationToken ct = default)
    {
        // Oldest bookings come first so reviewers work through the queue in booking order.
        var orders = await _db.BookedOrders.AsNoTracking()
            .Include(o => o.Customer)
            .Include(o => o.OrderBooker)
            .Include(o => o.Lines).ThenInclude(l => l.Product)
            .Include(o => o.Lines).ThenInclude(l => l.Unit)
            .Where(o => o.Status == BookedOrderStatus.Pending)
            .OrderBy(o => o.BookedAt)
            .ToListAsync(ct);

        var result = new List<BookedOrderResultDto>();
        // Each order triggers its own balance lookup inside MapToDtoAsync.
        foreach (var o in orders)
            result.Add(await MapToDtoAsync(o, ct));
        return result;
    }

    public async Task<IReadOnlyList<BookedOrderResultDto>> SearchBookedOrdersAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var toDateInclusive = toDate.Date.AddDays(1); // upper bound is half-open so the whole of the selected day is included
        // Only the end date is truncated; fromDate is used as given, so a time on it drops earlier
        // bookings from that first day.
        var orders = await _db.BookedOrders.AsNoTracking()
            .Include(o => o.Customer)
            .Include(o => o.OrderBooker)
            .Include(o => o.SalesInvoice)
            .Include(o => o.Lines).ThenInclude(l => l.Product)
            .Include(o => o.Lines).ThenInclude(l => l.Unit)
            .Where(o => o.BookedAt >= fromDate && o.BookedAt < toDateInclusive)
            .OrderByDescending(o => o.BookedAt)
            .ToListAsync(ct);

        var result = new List<BookedOrderResultDto>();
        foreach (var o in orders)
            result.Add(await MapToDtoAsync(o, ct));
        return result;
    }

    public async Task<BookedOrderResultDto> ApproveBookedOrderAsync(int bookedOrderId, int warehouseId, int shiftSessionId, CancellationToken ct = default)
    {
        // The order is moved out of Pending in one atomic update before anything else, so
        // approving an order that was already approved or rejected throws rather than raising a
        // second invoice for it.
        var claimed = await _db.BookedOrders
            .Where(o => o.Id == bookedOrderId && o.Status == BookedOrderStatus.Pending)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, BookedOrderStatus.Approved), ct);
        // Zero rows means the id does not exist or the order is no longer Pending, and the two
        // cases share one message.
        if (claimed == 0)
            throw new InvalidOperationException($"Booked order {bookedOrderId} not found or already actioned.");
        // Loaded with tracking after the bulk update, so the entity already reads Approved and
        // later changes to it can be saved.
        var order = await _db.BookedOrders.Include(o => o.Lines)
                .FirstAsync(o => o.Id == bookedOrderId, ct);

        // Every approval becomes a credit sale at retail price with nothing paid and no discount,
        // and each booked line keeps its quantity, unit and unit price with zero line discounts.
        var invoiceDto = new CreateSalesInvoiceDto(
            CustomerId: order.CustomerId,
            WarehouseId: warehouseId,
            ShiftSessionId: shiftSessionId,
            // The order booker is an employee; the sale is made by the user of the approving shift.
            SalesPersonUserId: await _db.ShiftSessions.Where(s => s.Id == shiftSessionId).Select(s => s.UserId).FirstOrDefaultAsync(ct),
            PriceType: "Retail Price",
            DiscountAmount: 0m,
            PaymentMode: "Credit",
            AmountPaid: 0m,
            Notes: $"Converted from booked order #{order.Id}",
            Lines: order.Lines.Select(l => new SalesInvoiceLineInputDto(l.ProductId, null, l.Qty, l.UnitId, l.UnitPrice, 0m, 0m, false)).ToList());

        // The order is already out of Pending when the invoice is created. If creating the
        // invoice fails, the order is put back to Pending so it can be approved again.
        SalesInvoiceResultDto invoiceResult;
        try
        {
            invoiceResult = await _salesService.CreateInvoiceAsync(invoiceDto, ct);
        }
        catch
        {
            // The revert only matches an order that is still Approved and has no invoice linked,
            // so it cannot undo an approval that another call has completed;
            // CancellationToken.None lets it run even when the failure came from cancelling ct.
            await _db.BookedOrders
                .Where(o => o.Id == bookedOrderId && o.Status == BookedOrderStatus.Approved && o.SalesInvoiceId == null)
                .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, BookedOrderStatus.Pending), CancellationToken.None);
            // Rethrowing keeps the sales service's original exception for the caller.
            throw;
        }

        order.Status = BookedOrderStatus.Approved;
        // Saving the tracked order stores the link from the booked order to the new invoice.
        order.SalesInvoiceId = invoiceResult.Id;
        await _db.SaveChangesAsync(ct);

        // Read again with its invoice and names so the returned result carries the invoice number.
        var reloaded = await _db.BookedOrders.AsNoTracking()
            .Include(o => o.Customer)
            .Include(o => o.OrderBooker)
            .Include(o => o.SalesInvoice)
            .Include(o => o.Lines).ThenInclude(l => l.Product)
            .Include(o => o.Lines).ThenInclude(l => l.Unit)
            .FirstAsync(o => o.Id == bookedOrderId, ct);

        // Text the outlet's contact number, when it has one, once the order is approved.
        if (reloaded.Customer is not null && !string.IsNullOrWhiteSpace(reloaded.Customer.Phone))
        {
            // When no settings are returned, the message is built with an empty sender label.
            var settings = await _smsService.GetSettingsAsync(ct);
            var message = SmsMessageComposer.OrderConfirmed(settings?.SenderLabel ?? string.Empty, reloaded.Customer.Name, invoiceResult.InvoiceNo, reloaded.Lines.Count, invoiceResult.NetTotal);
            // The approval and invoice are already saved at this point, so an exception from
            // sending the text reaches the caller without undoing them.
            await _smsService.SendTextMessageAsync(reloaded.Customer.Phone, message, ct);
        }

        return await MapToDtoAsync(reloaded, ct);
    }

    public async Task RejectBookedOrderAsync(int bookedOrderId, RejectBookedOrderDto dto, CancellationToken ct = default)
    {
        // Only a Pending order can be rejected; a missing or already actioned one throws the same
        // message that approval uses.
        var order = await _db.BookedOrders.FirstOrDefaultAsync(o => o.Id == bookedOrderId && o.Status == BookedOrderStatus.Pending, ct)
            ?? throw new InvalidOperationException($"Booked order {bookedOrderId} not found or already actioned.");
        order.Status = BookedOrderStatus.Rejected;
        order.RejectionReason = dto.Reason;
        await _db.SaveChangesAsync(ct);
    }

    private async Task<BookedOrderResultDto> MapToDtoAsync(BookedOrder o, CancellationToken ct)
    {
        // The balance is read at mapping time, so it reflects the outlet now, not when the order
        // was booked.
        var balance = await _customerService.GetCurrentBalanceAsync(o.CustomerId, ct);
        // Line total is quantity times unit price, e.g. 3 at 12.50 gives 37.50; a product or unit
        // that was not loaded maps to an empty name.
        var lines = o.Lines.Select(l => new BookedOrderLineResultDto(l.Id, l.ProductId, l.Product?.Name ?? string.Empty, l.Qty, l.Unit?.Abbreviation ?? string.Empty, l.UnitPrice, l.Qty * l.UnitPrice)).ToList();
        return new BookedOrderResultDto(
            o.Id,
            o.CustomerId,
            o.Customer?.Name ?? string.Empty,
            o.OrderBookerId,
            o.OrderBooker?.FullName ?? string.Empty,
            o.BookedAt,
            o.Status.ToString(),
            o.RejectionReason,
            o.SalesInvoiceId,
            o.SalesInvoice?.InvoiceNo,
            lines.Sum(l => l.LineTotal),
            lines,
            OutletCreditLimit: o.Customer?.CreditLimit ?? 0,
            OutletCurrentBalance: balance);
    }
    /// <summary>
    /// Routes with no completed sales in the range still appear, with a sales count of 0 and a
    /// total of 0.
    /// </summary>
    public async Task<IReadOnlyList<RouteSalesReportLineDto>> GetRouteSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var toDateInclusive = toDate.Date.AddDays(1);
        var routes = await _db.Routes.AsNoTracking().ToListAsync(ct);
        var outletCounts = await _db.Customers.AsNoTracking()
            .Where(c => c.RouteId != null)
            .GroupBy(c => c.RouteId!.Value)
            .Select(g => new { RouteId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.RouteId, g => g.Count, ct);

        // Sales are grouped by the customer's current route, so moving an outlet to another route
        // moves its past invoices with it in this report.
        var salesByRoute = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate >= fromDate && i.InvoiceDate < toDateInclusive && i.Customer.RouteId != null)
            .GroupBy(i => i.Customer.RouteId!.Value)
            .Select(g => new { RouteId = g.Key, Count = g.Count(), Total = g.Sum(i => i.NetTotal) })
            .ToDictionaryAsync(g => g.RouteId, g => g, ct);

        return routes.Select(r =>
        {
            var sales = salesByRoute.GetValueOrDefault(r.Id);
            return new RouteSalesReportLineDto(r.Id, r.Name, outletCounts.GetValueOrDefault(r.Id), sales?.Count ?? 0, sales?.Total ?? 0m);
        }).OrderByDescending(r => r.TotalSales).ToList();
    }

    public async Task<IReadOnlyList<OrderBookerPerformanceLineDto>> GetOrderBookerPerformanceReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var toDateInclusive = toDate.Date.AddDays(1);
        // Includes order bookers who have left, so their past bookings in the range are still
        // counted.
        var bookers = await _db.Employees.AsNoTracking().Where(e => e.IsOrderBooker).ToListAsync(ct);
        var bookings = await _db.BookedOrders.AsNoTracking()
            .Include(o => o.SalesInvoice)
            .Where(o => o.BookedAt >= fromDate && o.BookedAt < toDateInclusive)
            .ToListAsync(ct);
        // All bookings in the range are loaded and grouped in memory; a booker with none gets an
        // empty list below.
        var byBooker = bookings.GroupBy(o => o.OrderBookerId).ToDictionary(g => g.Key, g => g.ToList());

        return bookers.Select(b =>
        {
            var orders = byBooker.GetValueOrDefault(b.Id) ?? new List<BookedOrder>();
            var pending = orders.Count(o => o.Status == BookedOrderStatus.Pending);
            var approved = orders.Count(o => o.Status == BookedOrderStatus.Approved);
            var rejected = orders.Count(o => o.Status == BookedOrderStatus.Rejected);
            // Approved value is the net total of the linked invoices, and an approved order with
            // no invoice loaded adds 0.
            var approvedValue = orders.Where(o => o.Status == BookedOrderStatus.Approved).Sum(o => o.SalesInvoice?.NetTotal ?? 0m);
            var decided = approved + rejected;
            // Pending orders are left out of the rate, e.g. 2 approved and 1 rejected gives 100 ×
            // 2 / 3 = 66.67, rounded to 66.7; with none decided the rate is 0.
            var approvalRate = decided == 0 ? 0m : Math.Round(100m * approved / decided, 1);
            return new OrderBookerPerformanceLineDto(b.Id, b.FullName, pending, approved, rejected, approvedValue, approvalRate);
        }).OrderByDescending(b => b.ApprovedValue).ToList();
    }

    public async Task<IReadOnlyList<OutletSalesReportLineDto>> GetOutletSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var toDateInclusive = toDate.Date.AddDays(1);
        // Only outlets on a route with at least one completed invoice in the range appear, grouped
        // per outlet with its current route name.
        var rows = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate >= fromDate && i.InvoiceDate < toDateInclusive && i.Customer.RouteId != null)
            .GroupBy(i => new { i.CustomerId, Name = i.Customer.Name, RouteName = i.Customer.Route!.Name })
            .Select(g => new OutletSalesReportLineDto(g.Key.CustomerId, g.Key.Name, g.Key.RouteName, g.Count(), g.Sum(i => i.NetTotal)))
            .ToListAsync(ct);
        // Sorting happens after the rows are fetched, highest total first.
        return rows.OrderByDescending(l => l.TotalSales).ToList();
    }
}
