using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Pump shifts, nozzle readings, fuel prices, and fuel sales report.</summary>
public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// Newest effective date first; Id breaks ties so two prices sharing an EffectiveFrom come back
    /// in a stable order, later row first.
    /// </summary>
    public async Task<IReadOnlyList<FuelPriceDto>> GetFuelPriceHistoryAsync(int productId, CancellationToken ct = default) =>
        await _db.FuelPrices.AsNoTracking().Include(p => p.Product).Where(p => p.ProductId == productId)
            .OrderByDescending(p => p.EffectiveFrom).ThenByDescending(p => p.Id)
            .Select(p => new FuelPriceDto(p.Id, p.ProductId, p.Product.Name, p.PricePerLiter, p.EffectiveFrom)).ToListAsync(ct);

#if LEGACY_DUPLICATE // other version; the one in FuelStationService.SalesReport.cs fills FuelSalesReportLineDto
    /// <summary>
    /// The range is half-open: fromDate is included, toDate is excluded, for both readings and
    /// sales.
    /// </summary>
    public async Task<IReadOnlyList<FuelSalesReportLineDto>> GetFuelSalesReportAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct = default)
    {
        var readings = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.RecordedAt >= fromDate && r.RecordedAt < toDate)
            .ToListAsync(ct);
        // No readings means no fuel products to report, so the sale query is skipped.
        if (readings.Count == 0)
            return Array.Empty<FuelSalesReportLineDto>();

        var productIds = readings.Select(r => r.ProductId).Distinct().ToList();
        // Only till lines for products that have readings in the range are compared; lines with
        // negative quantity are left out of the till total.
        var lines = await _db.SaleLines.AsNoTracking()
            .Include(l => l.Sale)
            .Include(l => l.Product)
            .Where(l => l.Sale!.SaleDate >= fromDate && l.Sale.SaleDate < toDate
                        && productIds.Contains(l.ProductId) && l.Quantity >= 0)
            .Select(l => new { l.ProductId, l.Product!.Name, l.Total })
            .ToListAsync(ct);

        var list = new List<FuelSalesReportLineDto>(productIds.Count);
        foreach (var pid in productIds)
        {
            var processed = readings.Where(r => r.ProductId == pid).Sum(r => r.AmountProcessed);
            var nozzleRevenue = readings.Where(r => r.ProductId == pid).Sum(r => r.RevenueCash);
            var posMatch = lines.Where(x => x.ProductId == pid).Sum(x => x.Total);
            // Falls back to a product lookup when no till sale exists, then to a dash if the
            // product is gone.
            var name = lines.FirstOrDefault(x => x.ProductId == pid)?.Name
                       ?? (await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid, ct))?.Name
                       ?? "—";
            list.Add(new FuelSalesReportLineDto(pid, name, processed, nozzleRevenue, posMatch));
        }
        // Products with the highest pump cash come first.
        return list.OrderByDescending(x => x.NozzleRevenue).ToList();
    }
#endif
}
