using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
#if OTHER_DATA_MODEL // TripStatus.Voided; another version of fd.tankerUtilisation (no fill % or active days)
    public static async Task<IEnumerable<object[]>> TankerMasterAsync(ReportContext ctx)
    {
        var tankers = await ctx.Db.Tankers.AsNoTracking()
            .Select(t => new { t.Id, t.Name, t.RegistrationNo, t.CapacityLiters })
            .ToListAsync(ctx.Ct);

        // Trips count when LoadedAt falls in the half-open range [From, To); voided trips are left
        // out, so they add neither to trip count nor litres.
        var trips = await ctx.Db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= ctx.From && t.LoadedAt < ctx.To && t.Status != TripStatus.Voided)
            .Select(t => new { t.TankerId, t.LoadedAt, Litres = t.Loads.Select(l => l.QuantityLiters).ToList() })
            .ToListAsync(ctx.Ct);
        // A lookup returns an empty group for a tanker with no trips, so every tanker still gets a
        // row.
        var byTanker = trips.ToLookup(t => t.TankerId);

        return tankers.OrderBy(t => t.Name).Select(t =>
        {
            var mine = byTanker[t.Id];
            return ReportContext.Row(t.Name, t.RegistrationNo, t.CapacityLiters,
                mine.Count(), mine.Sum(x => x.Litres.Sum()),
                mine.Count() == 0 ? null : mine.Max(x => x.LoadedAt));
        });
    }
#endif

    public static async Task<IEnumerable<object[]>> FuelDeliveryAsync(ReportContext ctx)
    {
        var q = ctx.Db.FuelDeliveries.AsNoTracking()
            .Where(d => d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To);
        if (ctx.P.CustomerId is { } cid) q = q.Where(d => d.CustomerId == cid);
        if (ctx.P.ProductId is { } pid) q = q.Where(d => d.ProductId == pid);

        var rows = await q.Select(d => new
        {
            d.DeliveryNo, d.DeliveredAt,
            TripNo = d.FuelTrip.TripNo,
            Station = d.Customer.Name,
            Product = d.Product.Name,
            d.QuantityLiters, d.Rate, d.DiscountAmount, d.Status,
        }).ToListAsync(ctx.Ct);

        return rows.OrderBy(d => d.DeliveredAt).Select(d => ReportContext.Row(
            d.DeliveryNo, d.DeliveredAt, d.TripNo, d.Station, d.Product,
            d.QuantityLiters, d.Rate, d.QuantityLiters * d.Rate - d.DiscountAmount,
            d.Status.ToString()));
    }
}
