/*
 * Reports fuel-trip adjustments created in the context's UTC window: the database returns only the
 * needed columns, then rows are ordered and shaped into display arrays in memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    /// <summary>Every logged fuel-trip adjustment with its status and whether it was
    /// within tolerance.</summary>
    internal static async Task<IEnumerable<object[]>> LoadingVariations(ReportContext ctx)
    {
        // The window is half-open, so an adjustment stamped exactly at ToUtc falls into the next
        // period, and trip number and product name come through the navigation properties.
        var rows = await ctx.Db.FuelTripAdjustments.AsNoTracking()
            .Where(a => a.CreatedAt >= ctx.FromUtc && a.CreatedAt < ctx.ToUtc)
            .Select(a => new
            {
                a.AdjustmentNo, a.CreatedAt, TripNo = a.FuelTrip.TripNo, Product = a.Product.Name,
                a.Kind, a.QuantityLiters, a.Status, a.WithinTolerance, a.Reason,
            })
            .ToListAsync(ctx.Ct);

        // Sorting happens after loading, and only the displayed timestamp is converted to local
        // time.
        return rows.OrderBy(a => a.CreatedAt).Select(a => ReportContext.Row([
            a.AdjustmentNo, a.CreatedAt.ToLocalTime(), a.TripNo, a.Product,
            a.Kind.ToString(), a.QuantityLiters, a.Status.ToString(),
            a.WithinTolerance ? "Within" : "Outside", a.Reason,
        ]));
    }
}
