/*
 * Builds the report studio's row lists for sales returns and purchases. Each loader fetches a
 * product lookup through a shared helper, and returns also fetch a customer lookup. It then pulls
 * raw lines from the database or the fact source and maps them into row records, filling gaps with
 * placeholder text.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    /// <summary>
    /// Takes only returns whose header date is on or after From and before To, and hands the rows
    /// back sorted by date.
    /// </summary>
    public static async Task<List<ReturnRow>> LoadReturnsAsync(StudioLoadContext ctx)
    {
        var products = await ProductsAsync(ctx);
        var customers = await CustomersAsync(ctx);

        // The projection runs in the database without change tracking, and product and customer
        // details are joined in memory from the lookups afterwards.
        var rows = await ctx.Db.SalesReturnLines
            .AsNoTracking()
            .Where(l => l.SalesReturn.ReturnDate >= ctx.From && l.SalesReturn.ReturnDate < ctx.To)
            .Select(l => new
            {
                ReturnNo        = l.SalesReturn.ReturnNo,
                ReturnDate      = l.SalesReturn.ReturnDate,
                InvoiceNo       = l.SalesReturn.OriginalSalesInvoice.InvoiceNo,
                CustomerId      = l.SalesReturn.CustomerId,
                ProductId       = l.SalesInvoiceLine.ProductId,
                ReturnQty       = l.ReturnQty,
                Amount          = l.Amount,
                Reason          = l.Reason,
                RefundMode      = l.SalesReturn.RefundMode,
                ApprovalStatus  = l.SalesReturn.ApprovalStatus
            }).ToListAsync(ctx.Ct);

        return rows.Select(r => {
            products.TryGetValue(r.ProductId, out var p);
            customers.TryGetValue(r.CustomerId, out var c);
            // An unknown customer gets a dash for both id and name, and an unknown product gets a
            // dash for code and name. A null reason becomes an empty string.
            return new ReturnRow(
                r.ReturnNo, r.ReturnDate,
                r.InvoiceNo,
                customers.ContainsKey(r.CustomerId) ? r.CustomerId.ToString() : "—",
                customers.ContainsKey(r.CustomerId) ? c!.Name : "—",
                p?.Code ?? "—", p?.Name ?? "—",
                (int)r.ReturnQty, r.Amount, r.Reason ?? "",
                r.RefundMode, r.ApprovalStatus);
        }).OrderBy(r => r.Date).ToList();
    }

    public static async Task<List<PurchaseRow>> LoadPurchasesAsync(StudioLoadContext ctx)
    {
        var products = await ProductsAsync(ctx);
        var whRows = await ctx.Facts.Purchases()
            .Select(p => new { p.Id, Warehouse = p.Warehouse.Name }).ToListAsync(ctx.Ct);
        // ToDictionary throws if a purchase Id repeats.
        var wh = whRows.ToDictionary(p => p.Id, p => p.Warehouse);

        // A key missing from the warehouse map gives an empty name. A product missing from the
        // lookup shows as "#" plus its id, such as #42, in both the code and name columns.
        return (await ctx.Facts.PurchaseLineFactsAsync())
            .Select(f => new PurchaseRow(
                f.PurchaseNo, f.InvoiceDate,
                wh.TryGetValue(f.WarehouseId, out var w) ? w : "",
                f.SupplierCode, f.SupplierName,
                products.TryGetValue(f.ProductId, out var p) ? p.Code : $"#{f.ProductId}",
                products.TryGetValue(f.ProductId, out var p2) ? p2.Name : $"#{f.ProductId}",
                f.Quantity, f.TotalCost)
            ).ToList();
    }
}
