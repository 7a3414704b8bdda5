using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using System.Linq.Expressions;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    // ---------- 1. Fuel stock ----------

    public static async Task<IEnumerable<object[]>> TankStockRowsAsync(ReportContext ctx)
    {
        var tanks = await ctx.Db.Tanks.AsNoTracking().Where(t => t.IsActive)
            .Select(t => new { t.Id, t.Name, t.WarehouseId, t.ProductId, Product = t.Product.Name, t.CapacityLiters })
            .ToListAsync(ctx.Ct);

        var dips = await ctx.Db.TankDipReadings.AsNoTracking()
            .Select(d => new { d.TankId, d.DipDate, d.DipValueLiters })
            .ToListAsync(ctx.Ct);
        // Only the most recent reading per tank is kept; readings with the same date keep their
        // loaded order, so the last one loaded wins.
        var latestDip = dips.GroupBy(d => d.TankId).ToDictionary(g => g.Key, g => g.OrderBy(d => d.DipDate).Last());

        var ledger = await ctx.Db.StockLedgerEntries.AsNoTracking()
            .Select(e => new { e.WarehouseId, e.ProductId, e.QuantityChangeBaseUnit }).ToListAsync(ctx.Ct);
        // Book stock is the sum of all ledger changes per warehouse and product, with no date
        // bound, e.g. +1000 and -250 give 750.
        var book = ledger.GroupBy(e => (e.WarehouseId, e.ProductId)).ToDictionary(g => g.Key, g => g.Sum(e => e.QuantityChangeBaseUnit));

        // Tanks are grouped per warehouse and product, so one row sums every active tank holding
        // that product in that warehouse: the tank names, capacity, book stock, how full the tanks
        // are and the room left (ullage), and the latest dips (total litres, latest date).
        return tanks.GroupBy(t => (t.WarehouseId, t.ProductId)).Select(group =>
        {
            var list = group.ToList();
            // Tanks with no dip reading add nothing to the measured total.
            var dipped = list.Where(t => latestDip.ContainsKey(t.Id)).Select(t => latestDip[t.Id]).ToList();
            var capacity = list.Sum(t => t.CapacityLiters);
            // A warehouse and product with no ledger entries counts as zero book stock.
            var bookQty = book.GetValueOrDefault(group.Key);
            return ReportContext.Row(string.Join(", ", list.Select(t => t.Name)), list[0].Product, capacity, bookQty,
                ReportContext.Pct(bookQty, capacity), capacity - bookQty,
                dipped.Count == 0 ? null : dipped.Sum(d => d.DipValueLiters),
                dipped.Count == 0 ? null : dipped.Max(d => d.DipDate));
        });
    }

    // ---------- 2. Controlled substance dispensing ----------

    public static async Task<IEnumerable<object[]>> GetControlledSubstanceDispensingAsync(ReportContext ctx)
    {
        // The range includes From and excludes To, so adjacent periods do not count a dispense
        // twice.
        var q = ctx.Db.ControlledSubstanceDispenseLogs.AsNoTracking().Where(l => l.DispensedAt >= ctx.From && l.DispensedAt < ctx.To);
        if (ctx.P.ProductId is { } pid) q = q.Where(l => l.ProductId == pid);

        var rows = await q.Select(l => new
        {
            l.DispensedAt, Product = l.Product.Name, l.QuantityDispensed, l.SalesInvoice.InvoiceNo,
            l.PatientName, l.PatientCnic, l.DoctorName, l.DoctorLicenseNumber,
            Pharmacist = l.PharmacistDutyShift != null ? l.PharmacistDutyShift.PharmacistName : null
        }).ToListAsync(ctx.Ct);

        return rows.OrderBy(l => l.DispensedAt).Select(l => ReportContext.Row(l.DispensedAt, l.Product, l.QuantityDispensed,
            l.InvoiceNo, l.PatientName, l.PatientCnic, l.DoctorName, l.DoctorLicenseNumber, l.Pharmacist));
    }

    // ---------- 3. Prescription register ----------
#if OTHER_DATA_MODEL // PrescribedAt, QuantityFulfilled, a Status parameter; PrescriptionRegisterAsync (BusinessTypeReports.PrescriptionsAndManufacturing) reads this model

    public static async Task<IEnumerable<object[]>> GetPrescriptionRegisterAsync(ReportContext ctx)
    {
        var q = ctx.Db.Prescriptions.AsNoTracking().Where(p => p.Status == PrescriptionStatus.Fulfilled || p.Status == PrescriptionStatus.PartiallyFulfilled)
            .Where(p => p.PrescribedAt >= ctx.From && p.PrescribedAt < ctx.To);
        // This optional filter only narrows the Fulfilled and PartiallyFulfilled rows above; any
        // other status yields no rows.
        if (ctx.P.Status is { } st) q = q.Where(p => p.Status == st);

        var rows = await q.Select(p => new
        {
            p.PrescribedAt, p.PatientName, p.DoctorName, Lines = p.Lines.Select(l => new { l.QuantityPrescribed, l.QuantityFulfilled }).ToList(), p.Status
        }).ToListAsync(ctx.Ct);
        return rows.OrderByDescending(r => r.PrescribedAt).Select(r => ReportContext.Row(r.PrescribedAt, r.PatientName, r.DoctorName, r.Lines, r.Status));
    }
#endif
}
