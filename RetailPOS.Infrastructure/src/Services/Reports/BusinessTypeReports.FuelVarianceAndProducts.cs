/*
 * Builds two fuel delivery reports from deliveries marked Delivered whose DeliveredAt falls in the
 * half-open window From inclusive to To exclusive. Each method queries without change tracking,
 * projects only the needed columns with station and product names, and loads them into memory.
 * Filtering on unequal quantities, grouping, ordering and arithmetic then run in memory, and each
 * result becomes a row through ReportContext.Row.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    public static async Task<IEnumerable<object[]>> FuelDeliveryVarianceAsync(ReportContext ctx)
    {
        var q = ctx.Db.FuelDeliveries.AsNoTracking()
            .Where(d => d.Status == FuelDeliveryStatus.Delivered && d.MeterQuantityLiters != null
                        && d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To);
        // Optional station filter, added only when a customer id is set.
        if (ctx.P.CustomerId is { } oid) q = q.Where(d => d.CustomerId == oid);
        var rows = await q.Select(d => new { d.DeliveryNo, d.DeliveredAt, Station = d.Customer!.Name, Product = d.Product!.Name,
                d.QuantityLiters, d.MeterQuantityLiters }).ToListAsync(ctx.Ct);
        // Variance is metered minus ordered, e.g. 10000 ordered and 9950 metered gives -50, which
        // goes to Pct with the ordered quantity as its base.
        return rows.Where(d => d.MeterQuantityLiters != d.QuantityLiters).OrderBy(d => d.DeliveredAt).Select(d =>
            ReportContext.Row(d.DeliveryNo, d.DeliveredAt, d.Station, d.Product, d.QuantityLiters, d.MeterQuantityLiters,
                d.MeterQuantityLiters!.Value - d.QuantityLiters, ReportContext.Pct(d.MeterQuantityLiters.Value - d.QuantityLiters, d.QuantityLiters)));
    }

    public static async Task<IEnumerable<object[]>> FuelByProductAsync(ReportContext ctx)
    {
        var q = ctx.Db.FuelDeliveries.AsNoTracking()
            .Where(d => d.Status == FuelDeliveryStatus.Delivered && d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To);
        var rows = await q.Select(d => new { Station = d.Customer!.Name, Product = d.Product!.Name, d.QuantityLiters, d.Rate, d.DiscountAmount }).ToListAsync(ctx.Ct);
        return rows.GroupBy(d => (d.Station, d.Product)).OrderBy(g => g.Key.Station).ThenBy(g => g.Key.Product).Select(g =>
        {
            // Net revenue per delivery, e.g. 1000 liters at rate 2.5 with a discount of 100 gives
            // 2400.
            var revenue = g.Sum(d => d.QuantityLiters * d.Rate - d.DiscountAmount);
            var liters = g.Sum(d => d.QuantityLiters);
            return ReportContext.Row(g.Key.Station, g.Key.Product, g.Count(), liters, revenue, ReportContext.Div(revenue, liters));
        });
    }
}
