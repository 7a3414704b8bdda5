using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The yearly 'to do' list for the forecourt: for one year it counts what is
/// still outstanding and names the screen where each item is fixed.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
#if LEGACY_DUPLICATE // the class's constructor in PumpRoutineService.cs sets _db
    private readonly RetailPosDbContext _db = db;
#endif

    public async Task<IReadOnlyList<YearEndItemDto>> GetYearEndChecklistAsync(int year, CancellationToken ct = default)
    {
        var list = new List<YearEndItemDto>();
        var start = new DateTime(year, 1, 1);
        var end = start.AddYears(1);

        void Add(string label, int outstanding, string fixWhere)
            => list.Add(new(label, outstanding, fixWhere));

        // This has no lower bound, so a shift opened before the year and still open also counts.
        Add("Shifts still open", await _db.ShiftSessions
            .CountAsync(s => s.Status == ShiftStatus.Open && s.OpenedAt < end, ct),
            "Fuel & Forecourt > Daily Shift");

        // A shift counts only if some reading has a closing value, no invoice, and more than test
        // liters pumped. With opening 1000, closing 1005 and test 5, the 5 liters are all test
        // fuel, so that reading is skipped. Each shift is counted once, however many nozzles
        // match.
        Add("Shifts not settled", await _db.NozzleShiftReadings
            .Where(r => r.SalesInvoiceId == null && r.ClosingReading != null
                     && r.ClosingReading - r.TestLiters > r.OpeningReading
                     && r.ShiftSession!.OpenedAt >= start && r.ShiftSession.OpenedAt < end)
            .Select(r => r.ShiftSessionId).Distinct().CountAsync(ct),
            "Shift Corrections");

        Add("Credit slips not billed", await _db.NozzleCreditSales
            .CountAsync(s => s.SalesInvoiceId == null
                          && s.SlipDate >= start && s.SlipDate < end, ct),
            "Credit Slips");

        Add("Deliveries without a price", await _db.TankReceipts
            .CountAsync(r => r.CostPending && r.ReceiptDate >= start && r.ReceiptDate < end, ct),
            "Tank Receiving");

        var signedOff = await _db.PumpDayApprovals
            .CountAsync(a => a.BusinessDay >= start && a.BusinessDay < end, ct);

        // Only days that have already begun are counted.
        var lastFullDay = end > DateTime.Today ? DateTime.Today : end.AddDays(-1);
        // Sign-off is checked only once any approval exists. Otherwise, with none ever recorded,
        // every day of the year would be reported. For a past non-leap year that would be 365
        // days.
        if (await _db.PumpDayApprovals.AnyAsync(ct))
            Add("Days not signed off", Math.Max(0, (int)(lastFullDay - start).TotalDays + 1 - signedOff),
                "Day Sign-off");

        // Only months that are already over are counted.
        var months = Enumerable.Range(1, 12).Select(m => new DateTime(year, m, 1))
                               .Where(m => m.AddMonths(1) <= DateTime.Today).ToList();

        if (await _db.StationRegisterEntries.AnyAsync(e => e.Kind == "Asset", ct))
        {
            var depreciation = await _db.JournalEntries
                .Where(j => j.VoucherNo.StartsWith(string.Format("DEP-{0:D4}", year)))
                .Select(j => j.VoucherNo).ToListAsync(ct);
            // Each month needs a voucher starting "DEP-yyyy-MM", such as "DEP-2024-03".
            Add("Months without depreciation",
                months.Count(m => !depreciation.Any(v => v.StartsWith("DEP-" + m.ToString("yyyy-MM")))),
                "Equipment & Safety");
        }

        bool staffed = await _db.StationRegisterEntries.AnyAsync(e => e.Kind == "Attendance", ct)
            || await _db.SystemSettings.AnyAsync(s => s.Key.StartsWith("Staff.") && s.Key.EndsWith(".Basic"), ct);
        if (staffed)
        {
            var salaries = await _db.JournalEntries
                .Where(j => j.VoucherNo.StartsWith(string.Format("SAL-{0:D4}", year)))
                .Select(j => j.VoucherNo.Substring(4, 6)).Distinct().ToListAsync(ct);
            Add("Months without salaries posted", months.Count(m => !salaries.Contains(m.ToString("yyyyMM"))),
                "Staff > Salary sheet");
        }

        // Only orders with at least one line for a product held in a tank count.
        Add("Open fuel orders", await _db.PurchaseOrders
            .CountAsync(o => o.OrderDate < end
                          && (o.Status == PurchaseOrderStatus.Draft || o.Status == PurchaseOrderStatus.Sent || o.Status == PurchaseOrderStatus.PartiallyReceived)
                          && o.Lines.Any(l => _db.Tanks.Any(t => t.ProductId == l.ProductId)), ct),
            "Fuel Orders");

        return list;
    }
}
