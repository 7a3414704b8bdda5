/*
 * Loads the sales returned by Sales() as flat SaleFact records for reporting, reading customer,
 * salesperson and warehouse names in the same query, then returns them ordered by date.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    /// <summary>
    /// Projette directement en DTO — évite la matérialisation d'entités.
    /// Un seul round-trip DB.
    /// </summary>
    public async Task<List<SaleFact>> LoadSaleFactsAsync()
    {
        // The anonymous projection lets EF Core fetch the scalar columns and related names in one
        // query without tracking entities; the ! operators only silence nullable warnings. The
        // query is cancelled through Ct.
        var rows = await Sales()
            .Select(s => new
            {
                s.Id,
                s.InvoiceNo,
                s.InvoiceDate,
                s.CustomerId,
                Customer = s.Customer!.Name,
                s.SalesPersonUserId,
                User = s.SalesPerson!.FullName,
                s.WarehouseId,
                Warehouse = s.Warehouse!.Name,
                s.ShiftSessionId,
                s.PaymentMode,
                s.SubTotal,
                s.DiscountAmount,
                s.TaxAmount,
                s.RoundingAmount,
                s.NetTotal,
                s.AmountPaid,
                s.ChangeGiven,
                s.IsB2B
            })
            .ToListAsync(Ct);

        // Building SaleFact and sorting by its Date run in memory after ToListAsync, so the
        // database query itself carries no ORDER BY.
        return rows.Select(s => new SaleFact(
            s.Id, s.InvoiceNo, s.InvoiceDate, s.CustomerId, s.Customer,
            s.SalesPersonUserId, s.User,
            s.WarehouseId, s.Warehouse, s.ShiftSessionId,
            s.PaymentMode, s.SubTotal, s.DiscountAmount, s.TaxAmount,
            s.RoundingAmount, s.NetTotal, s.AmountPaid, s.ChangeGiven, s.IsB2B))
            .OrderBy(s => s.Date)
            .ToList();
    }
}
