/*
 * Builds date-ranged report rows for prescriptions, pharmacist duty shifts and production orders.
 * Each method filters on the half-open range From inclusive to To exclusive, projects only the
 * columns it needs, and loads them untracked under the context's cancellation token. It then
 * orders by date in memory and packs each record into a row with ReportContext.Row, computing
 * derived figures on the client.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Pharmacy / manufacturer domain reports.</summary>
internal static partial class BusinessTypeReports
{
    /// <summary>Prescription register — quantities vs. dispensed balance per line.</summary>
    public static async Task<IEnumerable<object[]>> PrescriptionRegisterAsync(ReportContext ctx)
    {
        // Lines are loaded as a nested list so the count and sums are taken in memory; a
        // prescription with no lines gives a count of 0 and sums of 0.
        var logs = await ctx.Db.Prescriptions.AsNoTracking()
            .Where(p => p.PrescriptionDate >= ctx.From && p.PrescriptionDate < ctx.To)
            .Select(p => new
            {
                p.PrescriptionDate,
                p.PatientName,
                p.DoctorName,
                Lines = p.Lines.Select(l => new { l.QuantityPrescribed, l.QuantityDispensed }).ToList(),
                p.Status
            })
            .ToListAsync(ctx.Ct);

        return logs.OrderBy(p => p.PrescriptionDate)
            .Select(p => ReportContext.Row(
                p.PrescriptionDate, p.PatientName, p.DoctorName,
                p.Lines.Count,
                p.Lines.Sum(l => l.QuantityPrescribed),
                p.Lines.Sum(l => l.QuantityDispensed),
                p.Status.ToString()));
    }

    /// <summary>Pharmacist duty shifts — hours on duty per licence.</summary>
    public static async Task<IEnumerable<object[]>> PharmacistActivationsAsync(ReportContext ctx)
    {
        var shifts = await ctx.Db.PharmacistDutyShifts.AsNoTracking()
            .Where(s => s.StartedAt >= ctx.From && s.StartedAt < ctx.To)
            .Select(s => new { s.PharmacistName, s.LicenseNumber, s.StartedAt, s.EndedAt })
            .ToListAsync(ctx.Ct);

        // A shift still open (no EndedAt) reports 0 hours; for example, 08:00 to 16:30 gives 8.5
        // after rounding to two places.
        return shifts.OrderBy(s => s.StartedAt).Select(s => ReportContext.Row(
            s.PharmacistName, s.LicenseNumber, s.StartedAt, s.EndedAt,
            s.EndedAt.HasValue ? Math.Round((decimal)(s.EndedAt.Value - s.StartedAt).TotalHours, 2) : 0m));
    }

    public static async Task<IEnumerable<object[]>> ManufacturingCostSummaryAsync(ReportContext ctx)
    {
        var orders = await ctx.Db.ProductionOrders.AsNoTracking()
            .Where(o => o.ScheduledDate >= ctx.From && o.ScheduledDate < ctx.To)
            .Select(o => new
            {
                o.OrderNo, o.ScheduledDate, Product = o.FinishedProduct.Name,
                o.QtyToProduce, o.TotalMaterialCost, o.Status
            })
            .ToListAsync(ctx.Ct);

        // The sixth column is the per-unit material cost, from ReportContext.Div of total material
        // cost by quantity to produce.
        return orders.OrderBy(o => o.ScheduledDate).Select(o => ReportContext.Row(
            o.OrderNo, o.ScheduledDate, o.Product,
            o.QtyToProduce, o.TotalMaterialCost,
            ReportContext.Div(o.TotalMaterialCost, o.QtyToProduce),
            o.Status.ToString()));
    }
}
