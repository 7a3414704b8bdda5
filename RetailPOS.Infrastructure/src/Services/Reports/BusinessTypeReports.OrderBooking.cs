using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    internal static async Task<IEnumerable<object[]>> Dist_Order_Booking(ReportContext ctx)
    {
        // The range includes From and excludes To.
        var query = ctx.Db.BookedOrders.AsNoTracking()
            .Where(o => o.BookedAt >= ctx.From && o.BookedAt < ctx.To);
        // The booker filter applies only when an employee id is supplied; otherwise all bookers
        // are included.
        if (ctx.P.EmployeeId is int employeeId)
            query = query.Where(o => o.OrderBookerId == employeeId);
        var list = await query
            .Select(o => new
            {
                o.BookedAt,
                Booker = o.OrderBooker.FullName,
                Outlet = o.Customer.Name,
                Route = o.Customer.Route != null ? o.Customer.Route.Name : null,
                Lines = o.Lines.Select(l => new { l.Qty, l.UnitPrice }).ToList(),
                o.Status, o.RejectionReason
            })
            .ToListAsync(ctx.Ct);
        // Ordering happens in memory after materialization. The order value is the sum of Qty
        // times UnitPrice over the lines, and an order with no lines gives 0.
        return list.OrderBy(o => o.BookedAt).Select(o => ReportContext.Row(
            o.BookedAt, o.Booker, o.Outlet, o.Route, o.Lines.Count, o.Lines.Sum(l => l.Qty * l.UnitPrice),
            o.Status.ToString(), o.RejectionReason));
    }

#if OTHER_DATA_MODEL // FuelAdjustments, FuelTrip.ProductGrade/DriverName/QuantityLiters, ProductionConsumptions; the fuel and
                     // production catalogue entries read the BusinessTypeReports pieces LoadingVariations, FuelLoadRegister, DeliverySalesRegister, FuelTripLoads, PrescriptionsAndManufacturing and ComponentsAndWaiters
    // ----- 7 Fuel & Oil Supply -----
    internal static async Task<IEnumerable<object[]>> Fuel_Adjustment(ReportContext ctx)
    {
        var list = await ctx.Db.FuelAdjustments.AsNoTracking()
            .Where(a => a.CreatedAt >= ctx.From && a.CreatedAt < ctx.To)
            .Select(a => new
            {
                a.AdjustmentNo, a.CreatedAt,
                TripNo = a.FuelTrip.TripNo,
                Product = a.FuelTrip.ProductGrade.Product.Name,
                a.Kind, a.QuantityLiters, a.Status, a.WithinTolerance, a.Reason
            })
            .ToListAsync(ctx.Ct);
        return list.OrderBy(a => a.CreatedAt).Select(a => ReportContext.Row(
            a.AdjustmentNo, a.CreatedAt.ToLocalTime(), a.TripNo, a.Product, a.Kind.ToString(),
            a.QuantityLiters, a.Status.ToString(), a.WithinTolerance ? "Within" : "Outside", a.Reason));
    }

    internal static async Task<IEnumerable<object[]>> Fuel_Gainloss(ReportContext ctx)
    {
        var list = await ctx.Db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= ctx.From && t.LoadedAt < ctx.To)
            .Select(t => new
            {
                t.LoadedAt, t.TripNo, t.InvoiceNo, t.SupplierInvoiceNo, t.DepotOrderNo,
                Depot = t.Depot.Name, Tanker = t.Tanker.Name, Driver = t.DriverName,
                Product = t.ProductGrade.Product.Name,
                t.QuantityLiters, t.PurchaseRate, t.Status
            })
            .ToListAsync(ctx.Ct);
        return list.OrderBy(l => l.LoadedAt).ThenBy(l => l.TripNo).Select(l => ReportContext.Row(
            l.LoadedAt, l.TripNo, l.InvoiceNo, l.SupplierInvoiceNo, l.DepotOrderNo, l.Depot, l.Tanker,
            l.Driver, l.Product, l.QuantityLiters, l.PurchaseRate,
            Math.Round(l.QuantityLiters * l.PurchaseRate, 2), l.Status.ToString()));
    }

    internal static async Task<IEnumerable<object[]>> Fuel_Daily_Delivery(ReportContext ctx)
    {
        var list = await ctx.Db.FuelDeliveries.AsNoTracking()
            .Where(d => d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To)
            .Select(d => new
            {
                d.DeliveredAt, d.DeliveryNo, d.InvoiceNo,
                Station = d.Customer.Name, d.CustomerPoNo,
                TripNo = d.FuelTrip.TripNo, Tanker = d.FuelTrip.Tanker.Name, Driver = d.FuelTrip.DriverName,
                Product = d.FuelTrip.ProductGrade.Product.Name,
                d.QuantityLiters, d.MeterQuantityLiters, d.Rate, d.DiscountAmount, d.Total, d.AmountReceived, d.PaymentMode
            })
            .ToListAsync(ctx.Ct);
        return list.OrderBy(d => d.DeliveredAt).ThenBy(d => d.DeliveryNo).Select(d => ReportContext.Row(
            d.DeliveredAt, d.DeliveryNo, d.InvoiceNo, d.Station, d.CustomerPoNo, d.TripNo, d.Tanker, d.Driver, d.Product,
            d.QuantityLiters, d.MeterQuantityLiters, d.Rate, d.DiscountAmount, d.Total,
            d.AmountReceived > 0 ? d.PaymentMode : "Credit", d.AmountReceived, d.Total - d.AmountReceived));
    }

    /// <summary>
    /// Trip-level VAT comparison: purchase value and input VAT per loaded trip against output
    /// figures from deliveries invoiced in the same period. Deliveries outside the date range are
    /// not counted even if they belong to a listed trip.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> Fuel_Vat_Input(ReportContext ctx)
    {
        var trips = await ctx.Db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= ctx.From && t.LoadedAt < ctx.To)
            .Select(t => new
            {
                t.Id, t.TripNo, t.LoadedAt, t.Status,
                t.InvoiceNo,
                t.DepotOrderNo, t.SupplierInvoiceNo,
                Driver = t.DriverName,
                ProductId = t.ProductGrade.ProductId, Product = t.ProductGrade.Product.Name,
                QuantityLiters = t.QuantityLiters,
                PurchaseRate = t.PurchaseRate
            })
            .ToListAsync(ctx.Ct);
        var deliveriesLite = await ctx.Db.FuelDeliveries.AsNoTracking()
            .Where(d => d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To)
            .Select(d => new { d.FuelTripId, d.QuantityLiters, d.Status, d.Net, d.Tax, d.SalesInvoiceId })
            .ToListAsync(ctx.Ct);
        // The delivery list is scanned once per trip, so the cost grows with trips times
        // deliveries for the period.
        return trips.OrderBy(t => t.LoadedAt).ThenBy(t => t.TripNo).Select(t =>
        {
            var delivered = deliveriesLite
                .Where(d => d.FuelTripId == t.Id && d.Status == FuelDeliveryStatus.Invoiced)
                .Sum(d => d.QuantityLiters);
            var value = t.QuantityLiters * t.PurchaseRate;
            // Input VAT uses a fixed 15 percent. For example, 1,000 liters at a rate of 2.50 gives
            // a value of 2,500 and a tax of 375.
            var pct = 15m;
            var taxRate = pct / 100m;
            var taxAmt = value * taxRate;
            // Only invoiced deliveries that are linked to a sales invoice count toward output
            // figures. The delivered quantity above counts every invoiced delivery, so the two can
            // cover different sets of deliveries.
            var billed = deliveriesLite.Where(d => d.FuelTripId == t.Id && d.SalesInvoiceId != null && d.Status == FuelDeliveryStatus.Invoiced).ToList();
            // Net here already excludes Tax, so the net output column is Net and
            // the gross column adds Tax to that.
            var netOut = billed.Sum(d => d.Net);
            var vatOut = billed.Sum(d => d.Tax);
            return ReportContext.Row(t.LoadedAt, t.TripNo, t.Product, "Depot",
                t.InvoiceNo, t.DepotOrderNo, t.SupplierInvoiceNo,
                t.QuantityLiters, t.PurchaseRate, value, pct,
                taxAmt,
                t.QuantityLiters - delivered, delivered,
                netOut, vatOut, netOut + vatOut);
        });
    }

    // ----- 5.1 Manufacturing -----
    internal static async Task<IEnumerable<object[]>> Mfg_Daily_Production_Req(ReportContext ctx)
    {
        var list = await ctx.Db.ProductionOrders.AsNoTracking()
            .Where(o => o.ScheduledDate >= ctx.From && o.ScheduledDate < ctx.To)
            .Select(o => new { o.OrderNo, o.ScheduledDate, Product = o.Product.Name, o.QtyToProduce, o.TotalMaterialCost, o.Status })
            .ToListAsync(ctx.Ct);
        return list.OrderBy(o => o.ScheduledDate).Select(o => ReportContext.Row(
            o.OrderNo, o.ScheduledDate, o.Product, o.QtyToProduce, o.TotalMaterialCost,
            ReportContext.Div(o.TotalMaterialCost, o.QtyToProduce), o.Status.ToString()));
    }

    internal static async Task<IEnumerable<object[]>> Mfg_BOM_Qty_Variance(ReportContext ctx)
    {
        var list = await ctx.Db.ProductionConsumptions.AsNoTracking()
            .Where(c => c.ProductionOrder.ScheduledDate >= ctx.From && c.ProductionOrder.ScheduledDate < ctx.To)
            .Select(c => new { c.ComponentProductId, Product = c.ComponentProduct.Name,
                c.ProductionOrderId, c.QtyConsumed, c.LineCost })
            .ToListAsync(ctx.Ct);
        // This builds one row per component, with the number of distinct production orders, the
        // total quantity and the total cost. Rows are ordered by cost, the fourth cell,
        // descending.
        return list.GroupBy(l => l.ComponentProductId).Select(g => ReportContext.Row(
            g.First().Product, g.Select(l => l.ProductionOrderId).Distinct().Count(),
            g.Sum(l => l.QtyConsumed), g.Sum(l => l.LineCost)))
            .OrderByDescending(r => (decimal)r[3]);
    }
#endif
}
