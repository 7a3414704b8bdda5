/*
 * Builds the clinic's management report definitions, each with a key, the clinic group and
 * permission, a period filter, typed columns and an async row builder that runs against the report
 * context. Visit-based reports share VisitsAsync, which loads in-period visits once as flat facts,
 * then group and total them in memory. The other reports query lab orders, prescriptions, visit
 * lines or tokens directly. Every row builder filters on ctx.From (inclusive) to ctx.To
 * (exclusive). Rows are positional object arrays, so any sort that casts a cell by index must
 * match the column order.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using static RetailPOS.Infrastructure.Services.Reports.R;
using static RetailPOS.Infrastructure.Services.Reports.ReportContext;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Management reports over the medical-clinic module: collections, doctors, services, footfall, lab work,
/// panel balances, prescribing and the queue.
/// </summary>
internal static class ClinicReports
{
    /// <summary>
    /// Serves as both the report group and the argument to For on every definition below.
    /// </summary>
    private const string G = "MedicalClinic";
    /// <summary>
    /// Each report is gated on this one permission module.
    /// </summary>
    private const PermissionModule View = PermissionModule.MedicalClinic;

    /// <summary>One visit with everything the management reports need.</summary>
    private sealed record VisitFact(int Id, DateTime Date, int PatientId, int? DoctorId, string? Doctor,
        string? Speciality, ClinicVisitStatus Status, int? PanelId, decimal Net, decimal Income, decimal Share,
        bool ShareSettled);

    /// <summary>
    /// Projects every visit in the half-open period with no status filter, so callers pick
    /// completed visits themselves. Net falls back to 0 when the visit has no invoice. Income casts
    /// line amounts to nullable so that a visit with no lines sums to 0 in SQL rather than failing.
    /// ShareSettled is true once a settlement id is set.
    /// </summary>
    private static async Task<List<VisitFact>> VisitsAsync(ReportContext ctx) => await ctx.Db.ClinicVisits
        .AsNoTracking().Where(v => v.VisitDate >= ctx.From && v.VisitDate < ctx.To)
        .Select(v => new VisitFact(v.Id, v.VisitDate, v.PatientId, v.DoctorId, v.Doctor != null ? v.Doctor.Name : null,
            v.Doctor != null ? v.Doctor.Speciality : null, v.Status, v.PanelCustomerId,
            v.SalesInvoice != null ? v.SalesInvoice.NetTotal : 0,
            v.Lines.Sum(l => (decimal?)l.NetAmount) ?? 0,
            v.DoctorShareAmount, v.DoctorSettlementId != default(int?))).ToListAsync(ctx.Ct);

    /// <summary>
    /// An iterator, so each definition is produced on demand; the Rows lambdas run only when a
    /// report is executed.
    /// </summary>
    public static IEnumerable<ReportDefinition> All()
    {
        // ---------------------------------------------------------------- the clinic at a glance (per day)
        yield return Def("clinic.dailyCollection", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Date("Date"), C.Int("Visits"), C.Int("Patients", total: false), C.Money("Billed"),
            C.Money("OnPanelCredit"), C.Money("PaidAtCounter"), C.Int("CancelledVisits")).Rows(async ctx =>
        {
            // Every visit is grouped by calendar day, but only completed ones feed the counts and
            // money columns.
            var visits = await VisitsAsync(ctx);
            return visits.GroupBy(v => v.Date.Date).OrderBy(g => g.Key).Select(g =>
            {
                // The last column is the day's total minus completed visits, so any non-completed
                // status is counted there; for example, 5 visits with 3 completed gives 2.
                var completed = g.Where(v => v.Status == ClinicVisitStatus.Completed).ToList();
                // PaidAtCounter is billed minus this panel part; for example, 1000 billed with 400
                // on panels gives 600.
                var panel = completed.Where(v => v.PanelId != null).Sum(v => v.Net);
                return Row(g.Key, completed.Count, completed.Select(v => v.PatientId).Distinct().Count(),
                    completed.Sum(v => v.Net), panel, completed.Sum(v => v.Net) - panel,
                    g.Count() - completed.Count);
            });
        });

        // ---------------------------------------------------------------- who earns in the clinic (fees NET)
        yield return Def("clinic.byDoctor", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Doctor"), C.Text("Speciality"), C.Int("Visits"), C.Int("Patients", total: false),
            C.Money("ServiceIncome"), C.Money("DoctorShare"), C.Money("UnpaidShare"),
            C.Money("AvgPerVisit", total: false)).Rows(async ctx =>
        {
            // Grouped by DoctorId, so completed visits without a doctor fall into one group shown
            // as "-". The name and speciality are taken from the group's first visit.
            var visits = await VisitsAsync(ctx);
            // UnpaidShare sums only shares with no settlement. The sort casts cell 4,
            // ServiceIncome, so it must stay a decimal in that position.
            return visits.Where(v => v.Status == ClinicVisitStatus.Completed)
                .GroupBy(v => v.DoctorId).Select(g => Row(
                    g.First().Doctor ?? "-", g.First().Speciality, g.Count(), g.Select(v => v.PatientId).Distinct().Count(),
                    g.Sum(v => v.Income), g.Sum(v => v.Share), g.Where(v => !v.ShareSettled).Sum(v => v.Share),
                    Div(g.Sum(v => v.Income), g.Count())))
                .OrderByDescending(r => (decimal)r[4]);
        });

        // ---------------------------------------------------------------- what sells (per catalogue service)
        yield return Def("clinic.byService", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Service"), C.Text("Category"), C.Qty("Qty"), C.Money("IncomeExTax"), C.Int("Visits")).Rows(async ctx =>
            (await ctx.Db.ClinicVisitLines.AsNoTracking().Where(l => l.Visit.Status == ClinicVisitStatus.Completed &&
                    l.Visit.VisitDate >= ctx.From && l.Visit.VisitDate < ctx.To)
                .Select(l => new { Service = l.Service.Product.Name, l.Service.Category,
                    l.Quantity, l.NetAmount, l.ClinicVisitId }).ToListAsync(ctx.Ct))
            .GroupBy(l => (l.Service, l.Category)).Select(g => Row(
                g.Key.Service, g.Key.Category, g.Sum(l => l.Quantity), g.Sum(l => l.NetAmount),
                g.Select(l => l.ClinicVisitId).Distinct().Count()))
            .OrderByDescending(r => (decimal)r[3]));

        // Each category's share is measured against the total line income of all completed visits
        // in the period.
        yield return Def("clinic.byCategory", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Category"), C.Qty("Qty"), C.Money("IncomeExTax"), C.Pct("Share")).Rows(async ctx =>
        {
            var rows = await ctx.Db.ClinicVisitLines.AsNoTracking().Where(l => l.Visit.Status == ClinicVisitStatus.Completed &&
                    l.Visit.VisitDate >= ctx.From && l.Visit.VisitDate < ctx.To)
                .Select(l => new { l.Service.Category, l.Quantity, l.NetAmount })
                .ToListAsync(ctx.Ct);
            // Summed before grouping so that every category's Pct uses the same denominator.
            var total = rows.Sum(l => l.NetAmount);
            return rows.GroupBy(l => l.Category).Select(g => Row(
                g.Key, g.Sum(l => l.Quantity), g.Sum(l => l.NetAmount), Pct(g.Sum(l => l.NetAmount), total)))
                .OrderByDescending(r => (decimal)r[2]);
        });

        // ---------------------------------------------------------------- footfall: new vs returning (per DAY)
        yield return Def("clinic.patientCounts", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Date("Date"), C.Int("PatientsSeen", total: false), C.Int("FirstVisits"), C.Int("ReturningPatients"),
            C.Int("Visits")).Rows(async ctx =>
        {
            // a patient is NEW on a day when no completed visit of theirs exists before that day; the days are
            // walked in order so earlier days of the period count as history for later ones
            var visits = (await VisitsAsync(ctx)).Where(v => v.Status == ClinicVisitStatus.Completed).ToList();
            // Only the patients seen in the period are looked up for earlier history, which keeps
            // the Contains list small.
            var ids = visits.Select(v => v.PatientId).Distinct().ToList();
            // Seeds the history with patients who had a completed visit before the period started.
            var seen = new HashSet<int>(await ctx.Db.ClinicVisits.AsNoTracking().Where(v =>
                    v.Status == ClinicVisitStatus.Completed && v.VisitDate < ctx.From && ids.Contains(v.PatientId))
                .Select(v => v.PatientId).Distinct().ToListAsync(ctx.Ct));
            // Built eagerly because the loop mutates seen, and the order of days matters.
            var list = new List<object[]>();
            // Days are walked in ascending order, so a patient first seen Monday in the period
            // counts as new on Monday and as returning on Wednesday.
            foreach (var g in visits.GroupBy(v => v.Date.Date).OrderBy(g => g.Key))
            {
                // Distinct patients per day, so two visits by one patient on the same day count
                // once.
                var ps = g.Select(v => v.PatientId).Distinct().ToList();
                // New patients are counted before the day's patients are added to seen; adding
                // them first would make every patient look returning.
                var newCount = ps.Count(p => !seen.Contains(p));
                foreach (var p in ps) seen.Add(p);
                // Visits is the raw completed-visit count, which can exceed PatientsSeen.
                list.Add(Row(g.Key, ps.Count, newCount, ps.Count - newCount, g.Count()));
            }
            return list;
        });

        // ---------------------------------------------------------------- lab workload (per department)
        yield return Def("clinic.labWorkload", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Department"), C.Int("Tests"), C.Int("AwaitingSample"), C.Int("InProgress"),
            C.Int("VerifiedTests"), C.Int("AvgTurnaroundHours", total: false)).Rows(async ctx =>
        {
            // Status and VerifiedAt come from the order, not the test, so every test carries its
            // order's stage. Cancelled orders are excluded entirely.
            var items = await ctx.Db.LabOrderItems.AsNoTracking().Where(i => i.Order.OrderDate >= ctx.From &&
                    i.Order.OrderDate < ctx.To && i.Order.Status != LabOrderStatus.Cancelled)
                .Select(i => new { i.Test.Department, Status = i.Order.Status,
                    i.Order.OrderDate, Verified = i.Order.VerifiedAt })
                .ToListAsync(ctx.Ct);
            return items.GroupBy(i => i.Department).OrderBy(g => g.Key).Select(g =>
            {
                // Turnaround runs from order date to verification and is averaged per test, so an
                // order with several tests weighs more.
                var verified = g.Where(i => i.Status == LabOrderStatus.Verified && i.Verified.HasValue).ToList();
                // Math.Round rounds halves to even, so tests at 10 and 15 hours average 12.5 and
                // show 12. The cell is null when nothing is verified.
                return Row(g.Key, g.Count(), g.Count(i => i.Status == LabOrderStatus.Ordered),
                    g.Count(i => i.Status is LabOrderStatus.SampleCollected or LabOrderStatus.InProgress),
                    g.Count(i => i.Status == LabOrderStatus.Verified),
                    verified.Count == 0 ? null : (int?)Math.Round(verified.Average(i =>
                        (i.Verified!.Value - i.OrderDate).TotalHours)));
            });
        });

        // ---------------------------------------------------------------- open lab orders — the bench worklist
        yield return Def("clinic.labPending", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("LabNo"), C.Time("OrderedAt"), C.Text("Patient"), C.Code("Stage"),
            C.Int("Tests"), C.Int("ResultsDone"), C.Int("HoursWaiting", total: false)).Rows(async ctx =>
        {
            // orders placed in the period that are still open; the waiting time is judged against now
            var open = await ctx.Db.LabOrders.AsNoTracking().Where(o => o.OrderDate >= ctx.From &&
                    o.OrderDate < ctx.To &&
                    (o.Status == LabOrderStatus.Ordered || o.Status == LabOrderStatus.SampleCollected ||
                     o.Status == LabOrderStatus.InProgress))
                .Select(o => new { o.OrderNo, o.OrderDate, Patient = o.Patient.Name, o.Status,
                    Tests = o.Items.Count, Done = o.Items.Count(i => i.ResultEnteredAt != null) })
                .ToListAsync(ctx.Ct);
            // Local time is used, so waiting hours assume OrderDate is stored in the same local
            // clock.
            var now = DateTime.Now;
            // The cast truncates, so 5.9 hours shows 5. Max clamps an order dated in the future to
            // 0.
            return open.OrderBy(o => o.OrderDate).Select(o => Row(
                o.OrderNo, o.OrderDate, o.Patient, o.Status.ToString(), o.Tests, o.Done,
                (int)Math.Max(0, (now - o.OrderDate).TotalHours)));
        });

        // ---------------------------------------------------------------- outstanding per panel
        yield return Def("clinic.panelBalances", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Panel"), C.Int("Visits"), C.Money("BilledToPanel"), C.Money("Balance")).Rows(async ctx =>
        {
            // Only completed in-period visits with a panel feed the Visits and BilledToPanel
            // columns.
            var visits = await VisitsAsync(ctx);
            var billed = visits.Where(v => v.Status == ClinicVisitStatus.Completed && v.PanelId != null)
                .GroupBy(v => v.PanelId!.Value).ToDictionary(g => g.Key,
                    g => (Count: g.Count(), Net: g.Sum(v => v.Net)));
            // every panel that ever had a visit; one still carrying a balance is shown even with no in-period visits
            var everPanels = await ctx.Db.ClinicVisits.AsNoTracking().Where(v => v.PanelCustomerId != null)
                .Select(v => v.PanelCustomerId!.Value).Distinct().ToListAsync(ctx.Ct);
            // Query filters are ignored so panels that the default filters would hide still get
            // their names; a missing name falls back to "#" plus the id.
            var names = await ctx.Db.Customers.IgnoreQueryFilters().AsNoTracking()
                .Where(c => everPanels.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ctx.Ct);
            // the balance is the opening balance as at the end of the period
            var moves = await ctx.CustomerMovementsAsync(ctx.To, ctx.To);
            // Opening at ctx.To gives the balance at the period end. A panel appears if its
            // balance is non-zero or it was billed in the period, and the largest balances come
            // first.
            return everPanels.Select(id => new { id, bal = moves.TryGetValue(id, out var m) ? m.Opening : 0 })
                .Where(x => x.bal != 0 || billed.ContainsKey(x.id)).OrderByDescending(x => x.bal).Select(x => Row(
                    names.GetValueOrDefault(x.id) ?? "#" + x.id,
                    billed.TryGetValue(x.id, out var b) ? b.Count : 0,
                    billed.TryGetValue(x.id, out var bb) ? bb.Net : 0m, x.bal));
        });

        // ---------------------------------------------------------------- prescribing behaviour per doctor
        yield return Def("clinic.prescribing", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Doctor"), C.Int("Prescriptions"), C.Int("Medicines"), C.Int("DispensedLines"),
            C.Pct("DispensedPct")).Rows(async ctx =>
        {
            // Only prescriptions in the Ordered state count. Medicines counts lines linked to a
            // product, while DispensedLines counts any line with a positive dispensed quantity.
            var rows = await ctx.Db.ClinicPrescriptions.AsNoTracking().Where(r => r.RxDate >= ctx.From &&
                    r.RxDate < ctx.To && r.State == PrescriptionState.Ordered)
                .Select(r => new { Doctor = r.Doctor != null ? r.Doctor.Name : null,
                    Lines = r.Lines.Count(l => l.ProductId != null),
                    Dispensed = r.Lines.Count(l => l.QuantityDispensed > 0) })
                .ToListAsync(ctx.Ct);
            // DispensedPct is dispensed lines over product lines for each doctor. Prescriptions
            // without a doctor group under "-", and the busiest prescribers come first.
            return rows.GroupBy(r => r.Doctor).OrderByDescending(g => g.Count()).Select(g =>
                Row(g.Key ?? "-", g.Count(), g.Sum(r => r.Lines), g.Sum(r => r.Dispensed),
                    Pct(g.Sum(r => r.Dispensed), g.Sum(r => r.Lines))));
        });

        // ---------------------------------------------------------------- queue performance per doctor
        yield return Def("clinic.queueWaits", G, View).For(G).F(ReportFilterKind.Period).Cols(
            C.Text("Doctor"), C.Int("Tokens"), C.Int("SeenTokens"), C.Int("SkippedTokens"),
            C.Int("CancelledTokens"), C.Int("AvgWaitMinutes", total: false)).Rows(async ctx =>
        {
            // All token statuses are loaded; the status columns split them, while the wait uses
            // only tokens that were called.
            var toks = await ctx.Db.ClinicTokens.AsNoTracking().Where(t => t.TokenDate >= ctx.From &&
                    t.TokenDate < ctx.To)
                .Select(t => new { Doctor = t.Doctor != null ? t.Doctor.Name : null, t.Status,
                    t.IssuedAt, t.CalledAt }).ToListAsync(ctx.Ct);
            // Tokens without a doctor form one group whose name cell is null.
            return toks.GroupBy(t => t.Doctor).OrderBy(g => g.Key).Select(g =>
            {
                // Wait runs from issue to call, whatever the final status, so a
                // called-then-skipped token still counts toward the average.
                var called = g.Where(t => t.CalledAt != null).ToList();
                return Row(g.Key, g.Count(), g.Count(t => t.Status == ClinicTokenStatus.Seen),
                    g.Count(t => t.Status == ClinicTokenStatus.Skipped),
                    g.Count(t => t.Status == ClinicTokenStatus.Cancelled),
                    called.Count == 0 ? null : (int?)Math.Round(called.Average(t => (t.CalledAt!.Value - t.IssuedAt).TotalMinutes)));
            });
        });
    }
}
