/*
 * Builds report rows for tank dip readings, tank receipts and credit slips. Each method filters
 * records to the context's From-inclusive, To-exclusive date window, projects only the needed
 * columns in the database query, loads them with the context's cancellation token, sorts by date
 * in memory and turns each record into an object array through ReportContext.Row.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    internal static async Task<IEnumerable<object[]>> TankDipRegister(ReportContext ctx)
    {
        // The date ordering runs after ToListAsync, so sorting happens in memory rather than in
        // the database query.
        var dips = (await ctx.Db.TankDipReadings.AsNoTracking()
            .Where(d => d.DipDate >= ctx.From && d.DipDate < ctx.To)
            .Select(d => new
            {
                d.DipDate,
                Tank = d.Tank.Name,
                Product = d.Tank.Product.Name,
                d.DipReadingMm,
                d.DipValueLiters,
                d.WaterLevelMm,
                d.Notes
            }).ToListAsync(ctx.Ct))
            .OrderBy(d => d.DipDate);
        return dips.Select(d => ReportContext.Row(
            d.DipDate, d.Tank, d.Product, d.DipReadingMm, d.DipValueLiters, d.WaterLevelMm, d.Notes));
    }

    internal static async Task<IEnumerable<object[]>> TankReceiptRowsAsync(ReportContext ctx)
    {
        var q = ctx.Db.TankReceipts.AsNoTracking()
            .Where(t => t.ReceiptDate >= ctx.From && t.ReceiptDate < ctx.To);
        // With no supplier id given, receipts from every supplier are included.
        if (ctx.P.SupplierId is { } sid)
            q = q.Where(t => t.SupplierId == sid);
        var rec = (await q.Select(t => new
            {
                t.ReceiptDate, Tank = t.Tank.Name, Supplier = t.Supplier.Name,
                t.SupplierStatedQuantityLiters, t.DipBeforeLiters, t.DipAfterLiters
            }).ToListAsync(ctx.Ct))
            .OrderBy(r => r.ReceiptDate);
        return rec.Select(r =>
        {
            // Example: a dip of 1,000 before and 5,950 after gives 4,950 measured; against a
            // stated 5,000 the last column is -50, so a negative value means less was measured
            // than the supplier stated.
            var measured = r.DipAfterLiters - r.DipBeforeLiters;
            return ReportContext.Row(r.ReceiptDate, r.Tank, r.Supplier,
                r.SupplierStatedQuantityLiters, r.DipBeforeLiters, r.DipAfterLiters,
                measured, measured - r.SupplierStatedQuantityLiters);
        });
    }

    internal static async Task<IEnumerable<object[]>> CreditSlipRowsAsync(ReportContext ctx)
    {
        var q = ctx.Db.NozzleCreditSales.AsNoTracking()
            .Where(c => c.SlipDate >= ctx.From && c.SlipDate < ctx.To);
        // The customer is matched through the credit vehicle's owning customer, not a customer
        // field on the sale itself.
        if (ctx.P.CustomerId is { } cid)
            q = q.Where(c => c.CreditVehicle.CustomerId == cid);
        var rows = (await q.Select(c => new
            {
                c.SlipDate, c.SlipNo,
                Customer = c.CreditVehicle.Customer.Name,
                Plate = c.CreditVehicle.PlateNumber,
                Product = c.Product.Name,
                c.LitersSold, c.UnitPrice, c.Amount
            }).ToListAsync(ctx.Ct))
            .OrderBy(c => c.SlipDate);
        return rows.Select(c => ReportContext.Row(
            c.SlipDate, c.SlipNo, c.Customer, c.Plate, c.Product, c.LitersSold, c.UnitPrice, c.Amount));
    }
}
