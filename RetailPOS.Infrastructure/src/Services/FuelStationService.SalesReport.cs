using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;
public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// Builds report lines from posted invoices whose date falls anywhere in fromDate's time onward
    /// through the whole of toDate's calendar day.
    /// </summary>
    public async Task<IReadOnlyList<FuelSalesReportLineDto>> GetFuelSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct)
    {
        // Exclusive upper bound at midnight after toDate, so invoices stamped late on toDate are
        // kept; e.g. toDate 5 Mar 14:00 gives < 6 Mar 00:00.
        var toExclusive = toDate.Date.AddDays(1);

        var readingsFromInvoices = await _db.NozzleShiftReadings
            .AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(), r => r.SalesInvoiceId, i => (int?)i.Id, (r, i) => new { r, i })
            .Where(x => x.i.Status == SalesInvoiceStatus.Completed && x.i.InvoiceDate >= fromDate && x.i.InvoiceDate < toExclusive)
            .Select(x => x.r)
            .Include(r => r.Nozzle).ThenInclude(n => n.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank).ThenInclude(t => t.Product)
            .ToListAsync(ct);

        // A reading without a closing value counts as zero litres; nozzles with no tank or product
        // group under an empty product name.
        var carwashReport = readingsFromInvoices
            .GroupBy(r => new { r.Nozzle.Pump.Name, r.Nozzle.NozzleNumber, ProductName = r.Nozzle.Tank != null && r.Nozzle.Tank.Product != null ? r.Nozzle.Tank.Product.Name : string.Empty })
            .Select(g => new FuelSalesReportLineDto(
                g.Key.Name,
                g.Key.NozzleNumber,
                g.Key.ProductName,
                g.Sum(r => (r.ClosingReading ?? r.OpeningReading) - r.OpeningReading),
                g.Sum(r => ((r.ClosingReading ?? r.OpeningReading) - r.OpeningReading) * r.UnitPriceAtReading)
            )).ToList();

        // Credit slips have no nozzle, so they are grouped by product only and get a fixed pump
        // label.
        var creditReport = await _db.NozzleCreditSales
            .AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(), s => s.SalesInvoiceId, i => (int?)i.Id, (s, i) => new { s, i })
            .Where(x => x.i.Status == SalesInvoiceStatus.Completed && x.i.InvoiceDate >= fromDate && x.i.InvoiceDate < toExclusive)
            .Select(x => x.s)
            .Include(s => s.Product)
            .GroupBy(s => s.Product.Name)
            .Select(g => new FuelSalesReportLineDto(
                "Credit Slips (no nozzle)",
                "-",
                g.Key,
                g.Sum(s => s.LitersSold),
                g.Sum(s => s.Amount)
            ))
            .ToListAsync(ct);

        // Meter and credit lines share one ordering by pump name, then nozzle number.
        return carwashReport.Concat(creditReport).OrderBy(l => l.PumpName).ThenBy(l => l.NozzleNumber).ToList();
    }

#if LEGACY_DUPLICATE // other version; FuelStationService.ShiftLookups.cs builds the DTO in its order
    /// <summary>
    /// Totals are summed from the same rows returned, so an empty shift yields zero litres and zero
    /// amount.
    /// </summary>
    public async Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSaleShiftSummaryAsync(int shiftSessionId, CancellationToken ct)
    {
        var rows = await GetNozzleCreditSalesAsync(shiftSessionId, ct);
        return new NozzleCreditSaleShiftSummaryDto(
            rows.Sum(x => x.LitersSold),
            rows.Sum(x => x.Amount),
            rows);
    }
#endif
}
