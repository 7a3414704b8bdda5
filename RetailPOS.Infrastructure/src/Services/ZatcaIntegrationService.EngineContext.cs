using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;


namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Orchestrates <see cref="ZatcaPhase2.Services.ZatcaService"/> to build, sign, submit,
/// register onboarding and persist state for KSA e-invoices.
/// </summary>
public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
{
    /// <summary>Keeps only letters and digits, upper-cased, for loose key comparison.</summary>
    internal static string NormalizeKey(string s) =>
        new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Per-call bundle of engine services and the state store, so helpers can share one configured
    /// context instead of rebuilding each part.
    /// </summary>
    private sealed record EngineContext(
        ZatcaPhase2.Models.CompanySettings Company,
        ZatcaPhase2.Models.ZatcaEnvironment Env,
        ZatcaPhase2.Services.FileStore Store,
        ZatcaPhase2.Services.ZatcaApiClient Api,
        ZatcaPhase2.Services.ComplianceTracker Tracker,
        ZatcaPhase2.Services.OnboardingService Onboarding,
        ZatcaSqlStateStore StateStore,
        string StorageDirectory);

    private sealed record SubmitOutcome(SendResult Result, string Uuid, string Message);

#if LEGACY_DUPLICATE // another version of the queue list, written against another data model (EncodingGoLiveDate, SubmissionStatus, InvoiceStatus); callers use GetPendingAndFailedAsync
    // ==================== SUBMISSION QUEUE ====================

    public async Task<IReadOnlyList<ZatcaSubmissionQueueItemDto>> GetSubmissionQueueAsync(CancellationToken ct = default)
    {
        // Read once so every queue item reflects the same submission mode.
        var manual = await IsManualSubmissionModeAsync(ct);
        var all = new List<ZatcaSubmissionQueueItemDto>();
        // One timestamp for the whole list keeps overdue checks consistent across items.
        var now = DateTime.UtcNow;

        // Loads all submission rows, then fetches their invoices in one query keyed by id to avoid
        // a lookup per row.
        var invoiceSubmissions = await _db.ZatcaInvoiceSubmissions.AsNoTracking().ToListAsync(ct);
        var invoiceIds = invoiceSubmissions.Select(s => s.SalesInvoiceId).Distinct().ToList();
        var invoices = await _db.SalesInvoices.AsNoTracking().Include(i => i.Customer)
            .Where(i => invoiceIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        foreach (var s in invoiceSubmissions)
        {
            // A submission whose invoice row is missing is still listed, with null number, date
            // and customer and a zero amount.
            invoices.TryGetValue(s.SalesInvoiceId, out var inv);
            all.Add(QueueItem(s, "Invoice", s.SalesInvoiceId, inv?.InvoiceNo, inv?.InvoiceDate, inv?.NetTotal ?? 0, inv?.Customer?.Name, manual, now));
        }

        var returnSubmissions = await _db.ZatcaCreditNoteSubmissions.AsNoTracking().ToListAsync(ct);
        var returnIds = returnSubmissions.Select(s => s.SalesReturnId).Distinct().ToList();
        var returns = await _db.SalesReturns.AsNoTracking().Include(r => r.Customer)
            .Where(r => returnIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, ct);

        foreach (var s in returnSubmissions)
        {
            returns.TryGetValue(s.SalesReturnId, out var ret);
            all.Add(QueueItem(s, "Credit Note", s.SalesReturnId, ret?.ReturnNo, ret?.ReturnDate, ret?.RefundAmount ?? 0, ret?.Customer?.Name, manual, now));
        }

        // sales and returns made since go-live that never got a submission row at all
        var settings = await _db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // Go-live falls back to the earliest invoice submission time, then to now. With no
        // settings and no submissions, only documents dated from this instant onward count as not
        // issued.
        var goLiveLocal = settings?.EncodingGoLiveDate
            ?? await _db.ZatcaInvoiceSubmissions.AsNoTracking().MinAsync(s => s.SubmittedAt, ct)
            ?? now;

        // Invoices that already have a submission row are excluded so each sale appears once,
        // either as a submission or as not issued.
        var notIssuedInvoices = await _db.SalesInvoices.AsNoTracking().Include(i => i.Customer)
            .Where(i => i.Status != InvoiceStatus.Cancelled && i.SubmissionStatus == SubmissionStatus.None)
            .Where(i => !invoiceIds.Contains(i.Id))
            .Where(i => i.InvoiceDate >= goLiveLocal)
            .ToListAsync(ct);
        foreach (var inv in notIssuedInvoices)
        {
            // An explicit B2B flag wins; otherwise a customer VAT number marks the sale as
            // standard rather than simplified.
            bool isB2B = inv.IsB2B ?? !string.IsNullOrWhiteSpace(inv.Customer?.VatNumber);
            all.Add(new ZatcaSubmissionQueueItemDto(0,
                "Invoice", inv.InvoiceNo, "Not issued yet",
                isB2B ? "standard" : "simplified", null, null,
                "This sale was never issued to ZATCA (no QR was printed). Submit it to issue and report it now.",
                0, inv.Id, inv.InvoiceDate, inv.NetTotal, null, false, inv.Customer?.Name,
                false, "NotIssued", null));
        }

        // Returns have no cancelled filter, so every unsubmitted return since go-live is listed.
        var notIssuedReturns = await _db.SalesReturns.AsNoTracking().Include(r => r.Customer)
            .Where(r => r.SubmissionStatus == SubmissionStatus.None)
            .Where(r => !returnIds.Contains(r.Id))
            .Where(r => r.ReturnDate >= goLiveLocal)
            .ToListAsync(ct);
        foreach (var ret in notIssuedReturns)
            all.Add(new ZatcaSubmissionQueueItemDto(0,
                "Credit Note", ret.ReturnNo, "Not issued yet",
                "credit", null, null,
                "This return was never issued to ZATCA as a credit note. Submit it to issue and report it now.",
                0, ret.Id, ret.ReturnDate, ret.RefundAmount, null, false, ret.Customer?.Name,
                false, "NotIssued", null));

        // invoices already reported and voided afterwards still need a credit note
        var voided = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(), s => s.SalesInvoiceId, i => i.Id, (s, i) => new { s, i })
            .Where(x => x.i.Status == InvoiceStatus.Cancelled && x.s.SubmittedAt != null)
            .ToListAsync(ct);
        foreach (var x in voided)
            all.Add(new ZatcaSubmissionQueueItemDto(x.s.Id,
                "Invoice", x.i.InvoiceNo, "Reported, then voided - issue a credit note",
                x.s.DocumentType, x.s.ZatcaInvoiceUuid, x.s.SubmittedAt, x.s.ErrorMessage,
                x.s.RetryCount, x.s.SalesInvoiceId, x.i.InvoiceDate, x.i.NetTotal, x.s.Icv, true, null,
                false, "Voided", null));

        // Voided rows sort last, then overdue items first, then by ICV ascending (rows without an
        // ICV go after numbered ones), then newest issue time. Example: ICV 7 comes before ICV 12,
        // and a not-issued row with no ICV follows both.
        return all.OrderBy(i => i.Stage == "Voided" ? 1 : 0).ThenByDescending(i => i.IsOverdue)
            .ThenBy(i => i.Icv ?? int.MaxValue).ThenByDescending(i => i.IssuedAt).ToList();
    }
#endif
}
