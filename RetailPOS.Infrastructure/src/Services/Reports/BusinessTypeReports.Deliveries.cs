/*
 * Builds two delivery reports over deliveries assigned in the half-open range [From, To): a
 * per-order listing and a per-driver summary. Each one selects only the needed columns in the
 * database query, loads them, then sorts or groups in memory and emits rows through
 * ReportContext.Row.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    // طلبات التوصيل — المندوب/الزبون/الحالة/المبالغ المستحقة والمحصّلة، مع تصفية اختيارية بالمندوب.
    public static async Task<IEnumerable<object[]>> DeliveryOrders(ReportContext ctx)
    {
        var q = ctx.Db.Deliveries.AsNoTracking()
            .Where(d => d.AssignedAt >= ctx.From && d.AssignedAt < ctx.To);
        // The driver filter applies only when EmployeeId has a value; otherwise every driver's
        // deliveries are listed.
        if (ctx.P.EmployeeId is int driverId)
            q = q.Where(d => d.DeliveryDriverId == driverId);
        // Notes shows the failure reason when one is set, otherwise the delivery notes.
        var rows = await q
            .Select(d => new
            {
                d.SalesInvoice!.InvoiceNo,
                Driver = d.DeliveryDriver!.FullName,
                Customer = d.SalesInvoice.Customer!.Name,
                d.AssignedAt,
                d.CompletedAt,
                d.Status,
                d.AmountDue,
                d.AmountCollected,
                Notes = d.FailureReason ?? d.DeliveryNotes
            })
            .ToListAsync(ctx.Ct);
        // Sorting happens in memory after the load, and the status is written as its enum name.
        return rows.OrderBy(d => d.AssignedAt)
            .Select(d => ReportContext.Row(d.InvoiceNo, d.Driver, d.Customer, d.AssignedAt, d.CompletedAt, d.Status.ToString(), d.AmountDue, d.AmountCollected, d.Notes));
    }

    // أداء المندوبين — عدد الطلبات/المُسلَّمة/الفاشلة، المستحق والمحصّل، والمتبقي على الطلبات المُسلَّمة.
    public static async Task<IEnumerable<object[]>> DriverPerformance(ReportContext ctx)
    {
        // This summary ignores EmployeeId, so it always covers all drivers.
        var rows = await ctx.Db.Deliveries.AsNoTracking()
            .Where(d => d.AssignedAt >= ctx.From && d.AssignedAt < ctx.To)
            .Select(d => new
            {
                d.DeliveryDriverId,
                Driver = d.DeliveryDriver!.FullName,
                d.Status,
                d.AmountDue,
                d.AmountCollected
            })
            .ToListAsync(ctx.Ct);
        // The driver's name comes from the group's first entry. The last column sums what remains
        // only on delivered orders, so due 100 with 80 collected adds 20, while failed orders add
        // nothing.
        return rows.GroupBy(d => d.DeliveryDriverId)
            .Select(g => ReportContext.Row(
                g.First().Driver,
                g.Count(),
                g.Count(d => d.Status == DeliveryStatus.Delivered),
                g.Count(d => d.Status == DeliveryStatus.Failed),
                g.Sum(d => d.AmountDue),
                g.Sum(d => d.AmountCollected),
                g.Where(d => d.Status == DeliveryStatus.Delivered).Sum(d => d.AmountDue - d.AmountCollected)));
    }
}
