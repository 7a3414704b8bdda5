/*
 * Builds today's dashboard for the pump attendant, either for one station warehouse or for all of
 * them when none is given. Fuel sales, collections and the cash difference are read from named
 * sections of the daily sales report. Tank levels, nozzle test and stamping dates, and open shifts
 * are queried separately. Unposted shift variances, overdue fleet accounts and dip shortfalls come
 * from other service calls. Each finding that needs attention becomes a text alert in the returned
 * PumpDashboardDto.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>The attendant's day - its data.</summary>
public partial class PumpOperationsService : IPumpOperationsService
{
    public async Task<PumpDashboardDto> GetDashboardAsync(int? stationWarehouseId, CancellationToken ct = default)
    {
        // The local date is used both as the report day and as the cutoff for the calibration and
        // stamping checks.
        var today = DateTime.Today;
        var summary = await GetDailySalesReportAsync(today, ct, stationWarehouseId);

        // First throws if the report has no section with that key. Rows are object arrays that the
        // code below reads by column position.
        IReadOnlyList<object[]> Sql(string section) =>
            summary.Sections.First(s => s.Key == section).Result.Rows;
        // Unboxing casts like (decimal)r[1] need the stored value to be exactly a decimal, and
        // they fail on null.
        var fuels = Sql("Products").Select(r => new DashboardFuelDto((string)r[0] ?? string.Empty, (decimal)r[1], (decimal)r[2])).ToList();

        // The day, by how it was paid.
        var collections = Sql("Collections").Select(r => new DashboardMoneyDto((string)r[0], (decimal)r[1])).ToList();
        // The Cash section must contain a row whose first column is "CashDifference", or First
        // throws.
        var cashDifference = (decimal)Sql("Cash").First(r => (string)r[0] == "CashDifference")[1];

        // Stock - a pump sells what the ground underneath it holds.
        var alerts = new List<string>();
        var tanks = new List<DashboardTankDto>();
        var tankRows = await _db.Tanks.AsNoTracking().Include(t => t.Product)
            .Where(t => t.IsActive && (stationWarehouseId == null || t.WarehouseId == stationWarehouseId))
            .OrderBy(t => t.Code).ToListAsync(ct);
        // Tanks holding the same product in the same warehouse are pooled, so their stock is
        // looked up once and compared against their summed capacity and safe levels.
        foreach (var grp in tankRows.GroupBy(t => (t.ProductId, t.WarehouseId)))
        {
            var group = grp.ToList();
            var stock = await _stock.GetCurrentStockAsync(grp.Key.ProductId, grp.Key.WarehouseId, ct);
            var capacity = group.Sum(t => t.CapacityLiters);
            var safe = group.Sum(t => t.SafeStockLiters);
            var label = string.Join(" + ", group.Select(t => t.Name));
            // The fill percentage is stock divided by capacity, rounded to one decimal. For
            // example, 4,500 L in 10,000 L gives 45.0, and zero capacity gives 0.
            tanks.Add(new DashboardTankDto(label, group[0].Product?.Name ?? string.Empty, stock, capacity,
                capacity > 0 ? Math.Round(stock / capacity * 100, 1) : 0, stock <= safe));
            if (stock <= safe) alerts.Add($"{label}: {stock:N0} L - at or below safe stock ({safe:N0} L).");
        }

        // Calibration and stamping.
        var nozzles = await _db.Nozzles.AsNoTracking().Include(x => x.Pump)
            .Where(x => x.Status == NozzleStatus.Active
                        && (stationWarehouseId == null || x.Pump.WarehouseId == stationWarehouseId)).ToListAsync(ct);
        foreach (var n in nozzles)
        {
            var last = FuelStationService.CalibrationDue(n);
            // A test due today already raises an alert.
            if (last.HasValue && last.Value <= today)
                alerts.Add($"{n.Pump?.Name} / Nozzle {n.NozzleNumber}: meter test due since {last:d}.");
            // Stamping is flagged only after its last valid day, so a date equal to today passes.
            if (n.StampingValidUntil is { } stamp && stamp < today)
                alerts.Add($"{n.Pump?.Name} / Nozzle {n.NozzleNumber}: stamping expired {stamp:d}.");
        }

        // Postings in the back office's court.
        var pending = await GetUnpostedShiftVariancesAsync(ct);
        // These three checks pass no station argument, so stationWarehouseId does not filter them
        // here.
        if (pending.Count > 0)
            alerts.Add($"{pending.Count} closed shift(s) with a cash difference not yet put on the attendant's account.");

        var overdue = (await GetFleetAccountsAsync(ct)).Where(a => a.OverdueAmount > 0).ToList();
        if (overdue.Count > 0)
            alerts.Add($"{overdue.Count} fleet account(s) overdue: {overdue.Sum(a => a.OverdueAmount):N0} in all.");

        var dips = await GetDipVariancesAsync(ct);
        // Only shortfalls of at least 1 L are reported. A variance of -0.6 is skipped, while -12.4
        // is reported as 12 L.
        foreach (var d in dips)
            if (d.VarianceLiters is { } v && v < 0 && Math.Abs(v) >= 1)
                alerts.Add($"{d.ProductName}: the last dips show {Math.Abs(v):N0} L less than the books (not booked yet).");

        // Open shifts are matched to the station through the terminal's StationWarehouseId.
        var openShifts = await _db.ShiftSessions.AsNoTracking()
            .CountAsync(s => s.Status == ShiftStatus.Open
                             && (stationWarehouseId == null || s.Terminal.StationWarehouseId == stationWarehouseId), ct);

        return new PumpDashboardDto(today, fuels, collections, tanks, alerts, cashDifference, openShifts);
    }
}
