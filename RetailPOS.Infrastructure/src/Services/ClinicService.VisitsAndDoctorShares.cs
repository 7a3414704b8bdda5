/*
 * Prices draft clinic visits, lists and loads visits, cancels a visit, builds a per-day doctor
 * report, and pays a doctor's unpaid share. Cancelling hands the invoice reversal to the sales
 * service first, then marks the visit and its open lab orders cancelled; a visit whose share is
 * already settled cannot be cancelled. Settlement gathers a doctor's active, unsettled visits in a
 * date range, records a settlement, posts a two-line journal and stamps each visit with the
 * settlement id, all in one transaction. Every date range here includes its end day by querying up
 * to the start of the following day.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Polyclinic workflow — see <see cref="IClinicService"/>. Vets services from the same catalogue
/// retail sells (ClinicServiceItem references a Product), turns a visit into an invoice via
/// SalesService, and settles the doctors' share as one journal: dr. doctor-share expense,
/// cr. cash/bank.
/// </summary>
public partial class ClinicService : IClinicService
{
    /// <summary>
    /// Computes totals for unsaved visit lines without writing anything. Each line takes the tax
    /// rate of its service's product; a missing product, rate or service gives a rate of 0.
    /// </summary>
    public async Task<ClinicVisitPreviewDto> PreviewVisitAsync(
        IReadOnlyList<ClinicVisitLineInputDto> lines, decimal discountAmount, CancellationToken ct = default)
    {
        var ids = lines.Select(l => l.ServiceId).Distinct().ToList();
        var services = await _db.ClinicServiceItems.AsNoTracking()
            .Include(s => s.Product).ThenInclude(p => p!.TaxRate)
            .Where(s => ids.Contains(s.Id)).ToListAsync(ct);
        var taxes = services.ToDictionary(s => s.Id, s => s.Product?.TaxRate?.Rate ?? 0);
        var (taxIncl, decimals) = await PricingAsync(ct);

        var (subtotal, tax) = Totals(lines.Select(l => (l.Quantity, l.UnitPrice, l.DiscountPct,
            taxes.GetValueOrDefault(l.ServiceId))), taxIncl);
        // The discount comes off after tax and the result is rounded away from zero. For example,
        // subtotal 100 plus tax 5 minus discount 10 at 2 decimals gives 95.00; a negative total is
        // reported as 0.
        var total = Math.Round(subtotal + tax - discountAmount, decimals, MidpointRounding.AwayFromZero);
        return new ClinicVisitPreviewDto(subtotal, tax, Math.Max(0, total));
    }

    /// <summary>
    /// Numbers restart each month from the count of existing numbers with this month's prefix,
    /// ignoring query filters so those rows are counted too. With 12 existing numbers, the next is
    /// VST-yyMM-0013.
    /// </summary>
    private async Task<string> NextVisitNoAsync(CancellationToken ct)
    {
        var prefix = $"VST-{DateTime.Now:yyMM}-";
        var count = await _db.ClinicVisits.IgnoreQueryFilters()
            .CountAsync(v => v.VisitNo.StartsWith(prefix), ct);
        return prefix + (count + 1).ToString("D4");
    }

    /// <summary>
    /// Reuses the shared projection for one visit and returns null when the id matches nothing.
    /// </summary>
    private async Task<ClinicVisitDto?> GetVisitDtoAsync(int id, CancellationToken ct) =>
        (await QueryVisitsAsync(_db.ClinicVisits.AsNoTracking().Where(v => v.Id == id), ct))
        .FirstOrDefault();

    public async Task<IReadOnlyList<ClinicVisitDto>> GetVisitsAsync(
        DateTime fromDate, DateTime toDate, int? doctorId = null, int? patientId = null, CancellationToken ct = default)
    {
        // An exclusive upper bound at the next midnight keeps all of toDate. From 3 Mar to 5 Mar
        // covers 3 Mar 00:00 up to but not including 6 Mar 00:00.
        var from = fromDate.Date; var to = toDate.Date.AddDays(1);
        var q = _db.ClinicVisits.AsNoTracking()
            .Where(v => v.VisitDate >= from && v.VisitDate < to);
        // Doctor and patient filters apply only when a value is given.
        if (doctorId is { } d) q = q.Where(v => v.DoctorId == d);
        if (patientId is { } p) q = q.Where(v => v.PatientId == p);
        return await QueryVisitsAsync(q, ct);
    }

    /// <summary>
    /// Needs a non-blank reason, an existing visit that is not already cancelled, and no
    /// settlement. The reason is trimmed before it is stored.
    /// </summary>
    public async Task<ClinicVisitDto> CancelVisitAsync(int visitId, int userId, string reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for cancelling the visit.");
        var visit = await _db.ClinicVisits.FirstOrDefaultAsync(v => v.Id == visitId, ct)
            ?? throw new InvalidOperationException("Visit not found.");
        if (visit.Status == ClinicVisitStatus.Cancelled)
            throw new InvalidOperationException($"Visit {visit.VisitNo} is already cancelled.");
        // Once the share is paid through a settlement journal, cancelling would leave that payment
        // covering a voided visit.
        if (visit.DoctorSettlementId != null)
            throw new InvalidOperationException($"The doctor's share of visit {visit.VisitNo} was already paid - it cannot be cancelled.");

        // Retail reversal first (stock back, cash out) — it does its own fresh reads, so let the
        // tracker let go of this visit's uncommitted state before it. Then load fresh.
        var invoiceId = visit.SalesInvoiceId;
        _db.ChangeTracker.Clear();
        await _sales.VoidInvoiceAsync(invoiceId, userId, reason.Trim(), ct);

        // Clears again so the reload reads the row as it now stands, not anything the void left
        // tracked.
        _db.ChangeTracker.Clear();
        visit = await _db.ClinicVisits.FirstAsync(v => v.Id == visitId, ct);
        visit.Status = ClinicVisitStatus.Cancelled;
        visit.CancelReason = reason.Trim();
        // Zeroing both share figures keeps the cancelled visit from contributing share to any
        // total.
        visit.DoctorShareAmount = 0; visit.DoctorShareBase = 0;
        // Orders that are already cancelled are skipped and keep their own reason.
        foreach (var order in await _db.LabOrders.Where(o => o.ClinicVisitId == visitId && o.Status != LabOrderStatus.Cancelled).ToListAsync(ct))
        {
            order.Status = LabOrderStatus.Cancelled;
            order.CancelReason = $"Visit {visit.VisitNo} cancelled: {reason.Trim()}";
        }
        await _db.SaveChangesAsync(ct);

        return (await GetVisitDtoAsync(visitId, ct))!;
    }

    /// <summary>
    /// Only active visits with a doctor are counted. Each row holds visit count, distinct patients,
    /// summed line net amounts, share base, total share, settled share and unsettled share.
    /// </summary>
    public async Task<IReadOnlyList<ClinicDoctorDailyRowDto>> GetDoctorDailyAsync(
        DateTime fromDate, DateTime toDate, int? doctorId = null, CancellationToken ct = default)
    {
        var from = fromDate.Date; var to = toDate.Date.AddDays(1);
        var q = _db.ClinicVisits.AsNoTracking()
            .Where(v => v.VisitDate >= from && v.VisitDate < to && v.Status == ClinicVisitStatus.Active && v.DoctorId != null);
        if (doctorId is { } d) q = q.Where(v => v.DoctorId == d);

        var visits = await q.Include(v => v.Doctor).Include(v => v.Lines).ToListAsync(ct);
        // Rows are grouped by calendar day and doctor, and sorted by date and then doctor name.
        // The name becomes empty when the doctor is not loaded.
        return visits.GroupBy(v => new { v.VisitDate.Date, DoctorId = v.DoctorId!.Value, Doctor = v.Doctor?.Name ?? "" })
            .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Doctor)
            .Select(g => new ClinicDoctorDailyRowDto(g.Key.Date, g.Key.DoctorId, g.Key.Doctor,
                g.Count(), g.Select(x => x.PatientId).Distinct().Count(),
                g.Sum(x => x.Lines.Sum(l => l.NetAmount)), g.Sum(x => x.DoctorShareBase),
                g.Sum(x => x.DoctorShareAmount), g.Where(x => x.DoctorSettlementId != null).Sum(x => x.DoctorShareAmount),
                g.Where(x => x.DoctorSettlementId == null).Sum(x => x.DoctorShareAmount)))
            .ToList();
    }

    public async Task<ClinicDoctorSettlementDto> SettleDoctorAsync(
        int doctorId, DateTime fromDate, DateTime toDate, string paymentMode, int userId,
        string? notes = null, CancellationToken ct = default)
    {
        var doctor = await _db.ClinicDoctors.AsNoTracking().FirstOrDefaultAsync(d => d.Id == doctorId, ct)
            ?? throw new InvalidOperationException("Doctor not found.");
        // The exact string "Cash" is accepted directly. Any other value must parse to Bank, Card
        // or Wallet, or the call throws.
        var mode = PaymentMode.Cash;
        if (paymentMode != "Cash")
            if (!Enum.TryParse(paymentMode, out mode) || mode is not (PaymentMode.Bank or PaymentMode.Card or PaymentMode.Wallet))
                throw new InvalidOperationException("Pay a doctor by Cash or Bank.");

        var from = fromDate.Date; var to = toDate.Date.AddDays(1);
        var now = DateTime.Now;
        // The posting date is now, so it is the current period that must be open, not the visit
        // dates.
        await _db.EnsurePeriodOpenAsync(now, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Only unsettled active visits are picked, so a visit is never paid twice. A zero or
            // negative total is rejected.
            var visits = await _db.ClinicVisits
                .Where(v => v.DoctorId == doctorId && v.Status == ClinicVisitStatus.Active
                         && v.DoctorSettlementId == null && v.VisitDate >= from && v.VisitDate < to)
                .ToListAsync(ct);
            var amount = visits.Sum(v => v.DoctorShareAmount);
            if (visits.Count == 0 || amount <= 0)
                throw new InvalidOperationException("There is no unpaid share for this doctor in that period.");

            // Follows the same monthly count-plus-one scheme as visit numbers, keyed on the
            // payment month.
            var prefix = $"DS-{now:yyMM}-";
            var no = prefix + ((await _db.ClinicDoctorSettlements.IgnoreQueryFilters()
                .CountAsync(s => s.SettlementNo.StartsWith(prefix), ct)) + 1).ToString("D4");

            // ToDate stores the inclusive end day, not the exclusive bound used in the query.
            var settlement = new ClinicDoctorSettlement
            {
                SettlementNo = no, DoctorId = doctorId,
                FromDate = from, ToDate = toDate.Date,
                ShareBase = visits.Sum(v => v.DoctorShareBase), Amount = amount,
                PaymentMode = mode.ToString(), PaidAt = now, Notes = Opt(notes),
            };
            _db.ClinicDoctorSettlements.Add(settlement);
            await _db.SaveChangesAsync(ct); // settlement id for the journal reference

            var expense = await _db.GetSystemAccountAsync(DoctorShareAccountCode, ct);
            var pay = await _db.ResolveMoneyAccountAsync(mode, null, false, ct);
            // The voucher number is the settlement number prefixed with JV-. The journal debits
            // the doctor-share expense account and credits the money account for the payment mode,
            // both for the same amount.
            var journal = new JournalEntry
            {
                VoucherNo = "JV-" + settlement.SettlementNo, VoucherType = VoucherType.Payment,
                EntryDate = now, Description = $"Doctor share {doctor.Name} {from:d MMM}-{toDate:d MMM yyyy} ({visits.Count} visits)",
                ReferenceNo = settlement.SettlementNo,
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = expense.Id, DebitAmount = amount, CreditAmount = 0 },
                    new() { AccountId = pay.Id, DebitAmount = 0, CreditAmount = amount },
                },
            };
            _db.JournalEntries.Add(journal);
            await _db.SaveChangesAsync(ct); // voucher id for the audit trail

            // The links can be set only now, after both the settlement and the journal have ids.
            settlement.JournalEntryId = journal.Id;
            foreach (var v in visits) v.DoctorSettlementId = settlement.Id;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return new ClinicDoctorSettlementDto(settlement.Id, settlement.SettlementNo, doctorId, doctor.Name,
                settlement.FromDate, settlement.ToDate, settlement.ShareBase, amount,
                settlement.PaymentMode, now, settlement.Notes);
        }
        catch
        {
            // Rolls back even if the caller's token is cancelled, then clears the tracker so the
            // context keeps no unsaved settlement, journal or visit changes.
            await tx.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
    }
}
