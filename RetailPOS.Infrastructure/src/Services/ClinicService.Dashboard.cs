/*
 * Builds the clinic dashboard for a date range by running several read-only queries against the
 * database context, then combining their results in memory into one summary object. Visit, lab
 * order, prescription and service figures are limited to the range, but today's queue, unpaid
 * doctor shares, open lab orders and panel balances cover all dates. Panel balances come from the
 * customer service, one call per panel customer. Attention items are added only for problems that
 * currently have a positive count.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    public async Task<ClinicDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The range is whole days with an exclusive end: fromDate at 09:30 on day 1 and toDate on
        // day 3 give from = midnight of day 1 and to = midnight of day 4.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        // Visits that started in the range, with totals already counted once per
        // visit (a visit can have several lines, and the bill is on the visit).
        var visitRows = await _db.ClinicVisits.AsNoTracking()
            .Where(v => v.VisitDate >= from && v.VisitDate < to)
            .Select(v => new { v.PatientId, v.Status, v.PanelCustomerId, v.DoctorId, Doctor = v.Doctor != null ? v.Doctor.Name : null,
                Net = v.SalesInvoice != null ? v.SalesInvoice.NetTotal : 0,
                Income = v.Lines.Sum(l => l.NetAmount) })
            .ToListAsync(ct);
        // Only completed visits feed the patient, revenue and doctor figures; every other status
        // is reported as visitRows.Count minus this count.
        var completed = visitRows.Where(v => v.Status == ClinicVisitStatus.Completed).ToList();

        // Patients who already had a visit before this range — the rest are new.
        var patientIds = completed.Select(v => v.PatientId).Distinct().ToList();
        // Example: if 10 distinct patients completed visits in the range and 4 of them had a
        // completed visit before from, 6 are reported as new.
        var earlier = (await _db.ClinicVisits.AsNoTracking()
            .Where(v => v.Status == ClinicVisitStatus.Completed && v.VisitDate < from && patientIds.Contains(v.PatientId))
            .Select(v => v.PatientId).Distinct().ToListAsync(ct)).ToHashSet();

        // Revenue billed to panels.
        var panelVisits = completed.Where(v => v.PanelCustomerId != null);
        // Sums the invoice net of completed panel visits; the returned non-panel figure is the
        // total net minus this sum.
        var panelVisitCount = panelVisits.Sum(v => v.Net);

        var labOrdersInWindow = await _db.LabOrders.AsNoTracking()
            .Where(o => o.OrderDate >= from && o.OrderDate < to && o.Status != LabOrderStatus.Cancelled)
            .Select(o => new { o.Status, o.OrderDate, o.VerifiedAt })
            .ToListAsync(ct);
        // Only orders that are both completed and verified count, because the turnaround average
        // needs VerifiedAt.
        var completedLabOrders = labOrdersInWindow.Where(o => o.Status == LabOrderStatus.Completed && o.VerifiedAt != null).ToList();

        // A prescription counts as dispensed when at least one of its lines has a quantity greater
        // than zero.
        var prescriptionsInWindow = await _db.ClinicPrescriptions.AsNoTracking()
            .Where(r => r.RxDate >= from && r.RxDate < to && r.State == PrescriptionState.Active)
            .Select(r => new { Dispensed = r.Lines.Any(l => l.QuantityDispensed > 0) })
            .ToListAsync(ct);

        // Both values use the local clock, so the age checks on tokens and lab orders below assume
        // times are stored in local time.
        var now = DateTime.Now;
        var today = DateTime.Today;
        var waitingTokens = await _db.ClinicTokens.AsNoTracking()
            .Where(t => t.TokenDate == today && t.Status == ClinicTokenStatus.Waiting)
            .Select(t => t.IssuedAt)
            .ToListAsync(ct);

        // Not limited to the range: every completed visit with a positive share that has no
        // settlement yet.
        var doctorRows = await _db.ClinicVisits.AsNoTracking()
            .Where(v => v.Status == ClinicVisitStatus.Completed && v.DoctorSettlementId == null && v.DoctorShareAmount > 0)
            .Select(v => new { v.DoctorId, v.DoctorShareAmount })
            .ToListAsync(ct);
        var unpaidShareTotal = doctorRows.Sum(r => r.DoctorShareAmount);

        // Also not limited to the range: every lab order still in one of these three open states,
        // whatever its date.
        var readyLabOrders = await _db.LabOrders.AsNoTracking()
            .Where(o => o.Status == LabOrderStatus.Ordered || o.Status == LabOrderStatus.SampleCollected || o.Status == LabOrderStatus.ResultsEntered)
            .Select(o => o.OrderDate)
            .ToListAsync(ct);

        decimal panelsOwe = 0;
        var panelsWithMoneyOwed = 0;
        // Every panel customer that ever appeared on a visit; only balances above zero count
        // toward the total and the number of panels.
        var panelRows = await _db.ClinicVisits.AsNoTracking()
            .Where(v => v.PanelCustomerId != null)
            .Select(v => v.PanelCustomerId!.Value)
            .Distinct()
            .ToListAsync(ct);
        foreach (var customerId in panelRows)
        {
            var balance = await _customers.GetCurrentBalanceAsync(customerId, ct);
            if (balance > 0)
            {
                panelsOwe += balance;
                panelsWithMoneyOwed++;
            }
        }

        // Doctors are ranked by the summed line income of their completed visits in the range, not
        // by the invoice net, and the list keeps at most five.
        var topDoctors = completed.Where(v => v.DoctorId != null)
            .GroupBy(v => v.Doctor)
            .Select(g => new ClinicTopRowDto(g.Key!, g.Count(), g.Sum(v => v.Income)))
            .OrderByDescending(r => r.Amount).Take(5).ToList();

        // Grouping and ranking happen in memory by product name; quantities are summed and then
        // rounded, so 1.5 and 2 give 3.5, which rounds to 4.
        var topServices = (await _db.ClinicVisitLines.AsNoTracking()
            .Where(l => l.Visit.Status == ClinicVisitStatus.Completed && l.Visit.VisitDate >= from && l.Visit.VisitDate < to)
            .Select(l => new { Name = l.Service.Product.Name, l.Quantity, l.NetAmount })
            .ToListAsync(ct))
            .GroupBy(l => l.Name)
            .Select(g => new ClinicTopRowDto(g.Key, (int)Math.Round(g.Sum(l => l.Quantity)), g.Sum(l => l.NetAmount)))
            .OrderByDescending(r => r.Amount).Take(5).ToList();

        var attention = new List<ClinicAttentionDto>();
        // Any open lab order more than 24 hours past its OrderDate counts, even when it was
        // ordered before the range.
        var stuckLabOrders = readyLabOrders.Count(o => (now - o).TotalHours > 24);
        if (stuckLabOrders > 0) attention.Add(new ClinicAttentionDto("LabPending", "Lab orders waiting more than 24 hours", stuckLabOrders, 0));
        var longWaiting = waitingTokens.Count(t => (now - t).TotalMinutes > 30);
        if (longWaiting > 0) attention.Add(new ClinicAttentionDto("QueueWaiting", "Patients waiting more than 30 minutes", longWaiting, 0));
        // The count passed here is the number of distinct doctors, while the amount is the total
        // of all their unpaid shares.
        if (doctorRows.Count > 0) attention.Add(new ClinicAttentionDto("UnpaidShare", "Doctor shares not paid yet",
            doctorRows.Select(d => d.DoctorId).Distinct().Count(), unpaidShareTotal));
        if (panelsWithMoneyOwed > 0) attention.Add(new ClinicAttentionDto("PanelBalance", "Panel accounts that owe the clinic", panelsWithMoneyOwed, panelsOwe));

        // to.AddDays(-1) turns the exclusive end back into the inclusive last day that the caller
        // asked for.
        return new ClinicDashboardDto(
            from, to.AddDays(-1),
            completed.Count,
            patientIds.Count,
            patientIds.Count(id => !earlier.Contains(id)),
            visitRows.Count - completed.Count,
            completed.Sum(v => v.Net),
            panelVisitCount,
            completed.Sum(v => v.Net) - panelVisitCount,
            labOrdersInWindow.Count, completedLabOrders.Count,
            labOrdersInWindow.Count(o => o.Status != LabOrderStatus.Completed),
            completedLabOrders.Count == 0 ? null : (int)Math.Round(completedLabOrders.Average(o => (o.VerifiedAt!.Value - o.OrderDate).TotalHours)),
            prescriptionsInWindow.Count, prescriptionsInWindow.Count(r => r.Dispensed),
            waitingTokens.Count, doctorRows.Sum(d => d.DoctorShareAmount), panelsOwe,
            topDoctors, topServices, attention);
    }

}
