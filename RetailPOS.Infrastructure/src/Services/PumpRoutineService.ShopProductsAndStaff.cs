using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using BCrypt.Net;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>The daily-routine backend: shop catalogue, pump meter readings and the
/// says-vs-tank reconciliation.</summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>Shop products: the active products that no tank holds, by name, with
    /// their stock-ledger balance, price and base unit.</summary>
    public async Task<IReadOnlyList<ShopProductDto>> GetShopProductsAsync(CancellationToken ct = default)
    {
        // A product held by any tank is fuel. Distinct collapses tanks that share a product, and
        // excluding these ids leaves only shop goods.
        var fuelIds = await _db.Tanks.AsNoTracking()
            .Select(t => t.ProductId).Distinct().ToListAsync(ct);

        var products = await _db.Products.AsNoTracking()
            .Where(p => p.IsActive && !fuelIds.Contains(p.Id))
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id, p.Name,
                Category = p.Category == null ? null : p.Category.Name,
                p.SalePrice, p.CostPrice, p.BaseUnitId
            })
            .ToListAsync(ct);

        // Stock is the sum of every ledger change in the base unit. For example, +10 and −3 give
        // 7.
        var ids = products.Select(p => p.Id).ToList();
        var stock = await _db.StockLedgerEntries.AsNoTracking()
            .Where(e => ids.Contains(e.ProductId))
            .GroupBy(e => e.ProductId)
            .Select(g => new { g.Key, Qty = g.Sum(e => e.QuantityChangeBaseUnit) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);

        // A product with no ledger entries has no key in the dictionary, so it shows a stock of 0.
        return products
            .Select(p => new ShopProductDto(p.Id, p.Name, p.Category, p.SalePrice,
                p.CostPrice, stock.GetValueOrDefault(p.Id), p.BaseUnitId))
            .ToList();
    }

    /// <summary>Every active staff user as its field names, salary numbers and title
    /// (empty on an unset one), for the routine's Staff setup page.</summary>
    public async Task<IReadOnlyList<StaffSetupDto>> GetStaffAsync(CancellationToken ct = default)
    {
        // A user with no role gets "" rather than null.
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.FullName)
            .Select(u => new { u.Id, u.FullName, Role = u.Role == null ? "" : u.Role.Name })
            .ToListAsync(ct);

        var staff = new List<StaffSetupDto>();
        // Settings are read one await after another, six per user. StandardHours is passed 8 as
        // its fallback, and the other numbers are passed 0.
        foreach (var u in users)
            staff.Add(new StaffSetupDto(u.Id, u.FullName, u.Role,
                await StaffNumberAsync(u.Id, "Basic", 0m, ct),
                await StaffNumberAsync(u.Id, "OvertimeRate", 0m, ct),
                await StaffNumberAsync(u.Id, "CommissionPerLiter", 0m, ct),
                await StaffNumberAsync(u.Id, "StandardHours", 8m, ct),
                await _settings.GetValueAsync(StaffKey(u.Id, "Phone"), ct),
                await _settings.GetValueAsync(StaffKey(u.Id, DeviceNoField), ct)));
        return staff;
    }

#if LEGACY_DUPLICATE // other version (field attendance colours, attendant sales tables); PumpRoutineService.StaffPerformance.cs builds it on this model
    /// <summary>Staff performance for the field-based payroll report: hours worked and
    /// on-duty colors per staff, attendant sales and the per-staff taxable earnings
    /// split, over the business days from..to.</summary>
    public async Task<IReadOnlyList<StaffPerformanceDto>> GetStaffPerformanceAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Hours per staff and the on-duty color grid (a staff binds to one color).
        var hoursRows = await _db.FieldAttendanceRows.AsNoTracking()
            .Where(r => r.UserId != null && r.BusinessDate >= from && r.BusinessDate <= to)
            .Select(r => new { r.UserId, r.HoursOnSite })
            .ToListAsync(ct);
        var assignments = await _db.FieldAttendanceColorAssignments.AsNoTracking()
            .Where(a => a.BusinessDate >= from && a.BusinessDate <= to)
            .Select(a => new { a.UserId, a.FieldAttendanceColorId })
            .ToListAsync(ct);
        // A staff binds to one color, so only the first assignment found per user in the range is
        // kept.
        var boundColor = assignments.GroupBy(a => a.UserId)
            .ToDictionary(g => g.Key, g => g.First().FieldAttendanceColorId);

        var hours = new Dictionary<int, decimal>();
        // The query drops rows without a user, so UserId always has a value here.
        foreach (var r in hoursRows)
            hours[r.UserId!.Value] = hours.GetValueOrDefault(r.UserId.Value) + r.HoursOnSite;
        // One row per (staff, color) with its on-duty count; the display kind is
        // resolved in memory.
        var onRows = await _db.FieldAttendanceRows.AsNoTracking()
            .Where(r => r.UserId != null && r.BusinessDate >= from && r.BusinessDate <= to)
            .GroupBy(r => new { UserId = r.UserId!.Value, r.FieldAttendanceColorId })
            .Select(g => new { g.Key.UserId, g.Key.FieldAttendanceColorId,
                               Count = g.Where(r => (int)r.Kind == 0).Count() })
            .ToListAsync(ct);
        var on = onRows
            .Select(x => new { x.UserId, x.FieldAttendanceColorId, x.Count, Display = DisplayKind(x.Count) })
            .ToList();

        // Assigned sales per staff — PaymentAmount is null while a channel is still
        // pending, and an unreceived sale earned nothing.
        var sales = await _db.AttendantSales.AsNoTracking()
            .Where(s => s.BusinessDate >= from && s.BusinessDate <= to && s.PaymentAmount != null)
            .Select(s => new { s.AttendantUserId, Amount = s.PaymentAmount ?? 0m })
            .ToListAsync(ct);
        // Only received sales count. For example, two sales of 20 and 30 give a Total of 50 and
        // Ops of 2.
        var salesBy = sales.GroupBy(s => s.AttendantUserId)
            .ToDictionary(g => g.Key, g => new { Total = g.Sum(x => x.Amount), Ops = g.Count() });

        // Liters per staff from their non-voided commission day summaries.
        var splitRows = await _db.AttendantCommissionDaySummaries.AsNoTracking()
            .Where(d => !d.IsVoided && d.BusinessDate >= from && d.BusinessDate <= to)
            .Select(d => new { d.AttendantUserId, d.Liters })
            .ToListAsync(ct);
        // Voided cash entries are excluded. The rest are split by kind in SumKind.
        var kindRows = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => !e.IsVoided && e.BusinessDate >= from && e.BusinessDate <= to)
            .Select(e => new { e.UserId, e.Kind, e.Amount })
            .ToListAsync(ct);
        // Full user entities come back; names and roles are projected in memory.
        var named = (await _db.Users.AsNoTracking()
            .Include(u => u.Role)
            .ToListAsync(ct))
            .Select(u => new { u.Id, u.FullName, u.Role, u.IsActive })
            .ToList();
        // Inactive users appear only if they logged hours in the range. Sales or liters alone
        // don't bring them back.
        return named
            .Where(u => u.IsActive || hours.ContainsKey(u.Id))
            .OrderBy(u => u.FullName)
            .Select(u =>
            {
                var o = new List<StaffColorCount>();
                foreach (var x in on)
                    if (x.UserId == u.Id)
                        o.Add(new StaffColorCount(x.FieldAttendanceColorId, x.Display, x.Count));
                // With no assignment or no sales, the out values stay default, so the totals fall
                // back to 0.
                boundColor.TryGetValue(u.Id, out var bound);
                salesBy.TryGetValue(u.Id, out var agg);
                return new StaffPerformanceDto(u.Id, u.FullName, u.Role, hours.GetValueOrDefault(u.Id),
                    bound, o, agg?.Total ?? 0m, agg?.Ops ?? 0,
                    splitRows.Where(d => d.AttendantUserId == u.Id).Sum(d => d.Liters),
                    SumKind(kindRows, u.Id, AttendantCashEntryKind.WeeklyBonus),
                    SumKind(kindRows, u.Id, AttendantCashEntryKind.SickLeaveExcess),
                    SumKind(kindRows, u.Id, AttendantCashEntryKind.OtherTaxable));
            })
            .ToList();
    }
#endif

    /// <summary>
    /// The rows are the anonymous cash-entry projection read through dynamic, so Kind is compared
    /// as int. Rows of other users add 0. For example, bonuses of 5 and 7 for this user total 12.
    /// </summary>
    private static decimal SumKind(IEnumerable<dynamic> rows, int userId, AttendantCashEntryKind kind)
        => rows
            .Where(r => (int)r.Kind == (int)kind)
            .Sum(r => r.UserId == userId ? (decimal)r.Amount : 0m);
}
