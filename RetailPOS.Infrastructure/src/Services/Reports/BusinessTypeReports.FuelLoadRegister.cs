/*
 * Builds a fuel load register with one row per load line of non-cancelled trips loaded in the
 * report period, optionally narrowed by supplier and product, ordered by load time then trip
 * number, with a computed line amount.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Business-type aware reports.
/// </summary>
internal static partial class BusinessTypeReports
{
    // ═══════════════════ Async getters (case → data) ═══════════════════

    private static async Task<IEnumerable<object[]>?> FuelLoadRegister(ReportContext ctx)
    {
        // The period is half-open, so a trip loaded exactly at To falls into the next period.
        var query = ctx.Db.FuelTripLoads.AsNoTracking()
            .Where(l => l.FuelTrip.Status != FuelTripStatus.Cancelled && l.FuelTrip.LoadedAt >= ctx.From && l.FuelTrip.LoadedAt < ctx.To);
        // Each filter applies only when its parameter has a value.
        if (ctx.P.SupplierId is int supplierId)
            query = query.Where(l => l.FuelTrip.SupplierId == supplierId);
        if (ctx.P.ProductId is int productId)
            query = query.Where(l => l.ProductId == productId);
        // Invoice and driver are optional, so their fields project as null when missing.
        var loads = await query
            .Select(l => new { l.FuelTrip.LoadedAt, l.FuelTrip.TripNo,
                InvoiceNo = l.FuelTrip.PurchaseInvoice == null ? null : l.FuelTrip.PurchaseInvoice.InvoiceNo,
                l.FuelTrip.SupplierInvoiceNo, l.FuelTrip.DepotOrderNo,
                Depot = l.FuelTrip.Supplier.Name, Tanker = l.FuelTrip.Tanker.Name,
                Driver = l.FuelTrip.Driver == null ? null : l.FuelTrip.Driver.FullName,
                Product = l.Product.Name, l.QuantityLiters, l.PurchaseRate, l.FuelTrip.Status })
            .ToListAsync(ctx.Ct);
        // Sorting happens in memory after loading; the amount is liters times rate rounded to two
        // decimals, so 1000.5 × 2.333 = 2334.1665 gives 2334.17.
        return loads.OrderBy(l => l.LoadedAt).ThenBy(l => l.TripNo)
            .Select(l => ReportContext.Row(l.LoadedAt, l.TripNo, l.InvoiceNo, l.SupplierInvoiceNo, l.DepotOrderNo,
                l.Depot, l.Tanker, l.Driver, l.Product, l.QuantityLiters, l.PurchaseRate,
                Math.Round(l.QuantityLiters * l.PurchaseRate, 2), l.Status.ToString()));
    }
}
