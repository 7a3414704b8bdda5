/*
 * Builds delivery sales register rows from delivered fuel deliveries in the report period,
 * optionally narrowed by customer and product, joining invoice, trip, tanker and driver details
 * before sorting and emitting one row per delivery.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

// Fuel & Energy: Delivery Sales Register
internal static partial class BusinessTypeReports
{
    // ---------------------------------------------------------------- FUEL & ENERGY
    public static async Task<IEnumerable<object[]>> DeliverySalesRegister(ReportContext ctx)
    {
        // From is inclusive and To exclusive, so a delivery stamped exactly at To belongs to the
        // next period.
        var q = ctx.Db.FuelDeliveries.AsNoTracking().Where(d => d.Status == FuelDeliveryStatus.Delivered && d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To);
        // Each filter applies only when its parameter has a value.
        if (ctx.P.CustomerId is { } c) q = q.Where(d => d.CustomerId == c);
        if (ctx.P.ProductId is { } p) q = q.Where(d => d.ProductId == p);
        // A missing invoice yields a null number and zero total, and a missing driver a null name.
        var rows = await q.Select(d => new
        {
            d.DeliveredAt, d.DeliveryNo, InvoiceNo = d.SalesInvoice != null ? d.SalesInvoice.InvoiceNo : null,
            Station = d.Customer.Name, d.CustomerPoNo, TripNo = d.FuelTrip.TripNo, Tanker = d.FuelTrip.Tanker.Name,
            Driver = d.FuelTrip.Driver != null ? d.FuelTrip.Driver.FullName : null, Product = d.Product.Name,
            d.QuantityLiters, MeterQty = d.MeterQuantityLiters, d.Rate, d.DiscountAmount,
            Total = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m, d.PaymentMode, d.AmountReceived,
        }).ToListAsync(ctx.Ct);
        // Mode shows "Credit" when nothing was received; the last column is the outstanding
        // balance, e.g. total 500 and received 200 gives 300.
        return rows.OrderBy(d => d.DeliveredAt).ThenBy(d => d.DeliveryNo).Select(d => ReportContext.Row(d.DeliveredAt, d.DeliveryNo, d.InvoiceNo, d.Station, d.CustomerPoNo, d.TripNo, d.Tanker, d.Driver, d.Product, d.QuantityLiters, d.MeterQty, d.Rate, d.DiscountAmount, d.Total, d.AmountReceived > 0 ? d.PaymentMode : "Credit", d.AmountReceived, d.Total - d.AmountReceived));
    }
}
