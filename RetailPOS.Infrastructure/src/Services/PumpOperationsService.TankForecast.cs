/*
 * Builds a fuel tank dashboard by grouping active tanks into pools that share a product and
 * warehouse. Each pool gets its current stock from the stock service and an average daily draw
 * from the last seven days of sale and sale-void ledger entries. Tank capacities and floors are
 * summed per pool to derive days until safe and dead stock and a refill quantity. Rows are
 * returned soonest-to-safe first.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>خدمة العمليات على المضخات: لوحة الخزانات والتنبؤ، والوردية.</summary>
public partial class PumpOperationsService : IPumpOperationsService
{
    // ── لوحة الخزانات: مستوى حالي ومتوسط سحب يومي وأيام حتى "الأمان" ──
    public async Task<IReadOnlyList<TankForecastDto>> GetTankForecastAsync(CancellationToken ct = default)
    {
        // Ordering by Code fixes the order in which tank names are joined within each pool.
        var tanks = await _db.Tanks.AsNoTracking().Include(t => t.Product)
            .Where(t => t.IsActive).OrderBy(t => t.Code).ToListAsync(ct);
        var since = DateTime.Now.AddDays(-7);
        var result = new List<TankForecastDto>();
        // Stock is held per product and warehouse, not per tank, so tanks sharing both are
        // forecast as one pool.
        foreach (var pool in tanks.GroupBy(t => (t.ProductId, t.WarehouseId)))
        {
            var list = pool.ToList();
            var current = await _stock.GetCurrentStockAsync(pool.Key.ProductId, pool.Key.WarehouseId, ct);
            // Sales reduce stock, so the summed change is negative; negating and clamping at zero
            // gives liters drawn. For example, -1400 over the week becomes 200.00 per day, and no
            // entries give 0.
            var perDay = Math.Round(Math.Max(0m, -(await _db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ProductId == pool.Key.ProductId && e.WarehouseId == pool.Key.WarehouseId
                    && e.TransactionDate >= since
                    && (e.ReferenceType == RetailPOS.Domain.Enums.StockReferenceType.SaleInvoice
                        || e.ReferenceType == RetailPOS.Domain.Enums.StockReferenceType.SaleVoid))
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m)) / 7m, 2);
            var capacity = list.Sum(t => t.CapacityLiters);
            var safe = list.Sum(t => t.SafeStockLiters);
            var dead = list.Sum(t => t.DeadStockLiters);
            // الكمية المقترحة = 95% من السعة ناقص المخزون الحالي.
            var target = Math.Max(0m, Math.Floor(capacity * 0.95m - current));
            result.Add(new TankForecastDto(
                list[0].Product?.Name ?? string.Empty,
                string.Join(" + ", list.Select(t => t.Name)), capacity, current, safe, dead, perDay,
                Days(safe), Days(dead), target));

            // Example: current 5000, floor 1000, perDay 200 gives 20.0 days; with no draw the
            // result is null.
            decimal? Days(decimal floor)
                => perDay > 0m ? Math.Round(Math.Max(0, current - floor) / perDay, 1) : null;
        }
        // Pools with no draw have null days and sort last.
        return result.OrderBy(r => r.DaysToSafeStock ?? decimal.MaxValue).ToList();
    }

    // محوّل قيمة تتعدّى حقل الإدخال: فارغة/صفر/غير عدد موجب = لا قياس اختبار "-".
    internal static decimal ParseTestValue(string s)
        => decimal.TryParse(s, System.Globalization.NumberStyles.Number,
               System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0m;
}
