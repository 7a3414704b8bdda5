/*
 * Builds fuel refill suggestions for each product and warehouse pair that has active tanks. It
 * reads the lead-time, cover-days and tanker-size settings, then sums tank capacity and safe stock
 * per pair. For each pair it queries the stock ledger for the current level and the last 14 days
 * of outflow. From these it derives daily use, days left, an order date and a suggested quantity,
 * and attaches a unit cost. Results come back with the most urgent pairs first.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// روتين تشغيل محطة الوقود — اقتراحات إعادة ملء الخزانات.
///
/// • الاستهلاك اليومي المتوسط: (صرف المخزون للمبيعات والإنتاج خلال آخر 14 يوماً) ÷ 14.
/// • الغطاء: إعداد «أيام الغطاء» (افتراضي 5).
/// • تكلفة الوحدة: آخر استلام خزان معتمد التكلفة (CostPending=false) لنفس الصنف — وإلا
///   Product.CostPrice.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<FuelReorderDto>> GetFuelReorderAsync(CancellationToken ct = default)
    {
        var lead = await SettingNumberAsync(LeadDaysSetting, 2m, ct);
        var cover = await SettingNumberAsync(CoverDaysSetting, 5m, ct);
        var tanker = await SettingNumberAsync(TankerSizeSetting, 0m, ct);

        var since = DateTime.Today.AddDays(-14);
        var tanks = await _db.Tanks.AsNoTracking().Where(t => t.IsActive)
            .GroupBy(t => new { t.ProductId, t.WarehouseId })
            .Select(g => new { g.Key.ProductId, g.Key.WarehouseId, Capacity = g.Sum(t => t.CapacityLiters), Safe = g.Sum(t => t.SafeStockLiters) })
            .ToListAsync(ct);

        var list = new List<FuelReorderDto>();
        foreach (var p in tanks)
        {
            // FirstAsync throws if the tank's product row is missing, which aborts the whole list.
            var product = await _db.Products.AsNoTracking().FirstAsync(x => x.Id == p.ProductId, ct);
            var warehouseName = await _db.Warehouses.AsNoTracking().Where(w => w.Id == p.WarehouseId)
                .Select(w => w.Name).FirstOrDefaultAsync(ct) ?? "";
            var stock = await _db.StockLedgerEntries.AsNoTracking().Where(e => e.ProductId == p.ProductId && e.WarehouseId == p.WarehouseId)
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m;
            // Outflows are stored as negative ledger quantities, so the sum is negated; for
            // example, −700 gives 700 consumed and a daily use of 50.
            var consumed14 = -(await _db.StockLedgerEntries.AsNoTracking().Where(e => e.ProductId == p.ProductId && e.WarehouseId == p.WarehouseId
                    && e.TransactionDate >= since && (e.ReferenceType == StockReferenceType.SaleInvoice || e.ReferenceType == StockReferenceType.ProductionConsumption))
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m);
            var dailyUse = Math.Round(Math.Max(consumed14, 0m) / 14m, 2);
            // With stock 1200, safe stock 200 and daily use 50, this gives 20.0 days; when there
            // is no consumption it stays null.
            decimal? daysLeft = dailyUse > 0 ? Math.Round(Math.Max(stock - p.Safe, 0m) / dailyUse, 1) : null;
            // Days left 20 and lead time 2 give an order date 18 days from today, clamped so it is
            // never earlier than today.
            var target = daysLeft.HasValue ? DateTime.Today.AddDays((double)Math.Max(0m, daysLeft.Value - lead)) : (DateTime?)null;

            var deficit = Math.Max(p.Capacity - stock, 0m);
            // With capacity 10000 and stock 1200 the deficit is 8800, but lead 2 plus cover 5 at
            // 50 a day caps the suggestion at 350.
            var suggested = Math.Min(deficit, dailyUse * (lead + cover));
            // A tanker size of 300 rounds 350 down to 300; any suggestion below one tanker becomes
            // 0.
            if (tanker > 0) suggested = Math.Floor(suggested / tanker) * tanker;

            // The cost lookup matches on product across all tanks, not only this warehouse's
            // tanks.
            var lastCost = await _db.TankReceipts.AsNoTracking()
                .Where(r => r.Tank.ProductId == p.ProductId && !r.CostPending)
                .OrderByDescending(r => r.ReceiptDate)
                .Select(r => (decimal?)r.PurchaseInvoice.Lines.Select(l => l.UnitCost).FirstOrDefault())
                .FirstOrDefaultAsync(ct);
            var unitCost = lastCost ?? product.CostPrice;

            list.Add(new FuelReorderDto(p.ProductId, product.Name, p.WarehouseId, warehouseName, stock, p.Capacity,
                p.Safe, dailyUse, daysLeft, target, Math.Round(suggested, 0), unitCost));
        }
        // Pairs with null days left sort last.
        return list.OrderBy(r => r.DaysLeft ?? decimal.MaxValue).ToList();
    }
}
