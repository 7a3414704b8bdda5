/*
 * Builds the queue of sales documents that still need action for tax reporting. It gathers five
 * groups: invoice submissions not yet reported, credit-note submissions not yet reported,
 * completed invoices with no submission row, returns with no submission row, and reported invoices
 * that were later voided. The two groups without a submission row are collected only when a
 * go-live cutoff exists. Each group is mapped to a ZatcaSubmissionQueueItemDto and tagged with a
 * stage, and the combined list is sorted once at the end.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace RetailPOS.Infrastructure.Services;

public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
{
    // ── GetInvoiceSubmissionQueueAsync ────────────────────────────────────────
    public async Task<IReadOnlyList<ZatcaSubmissionQueueItemDto>> GetInvoiceSubmissionQueueAsync(CancellationToken ct = default)
    {
        var manual    = await IsManualModeAsync(ct);
        var now       = DateTime.UtcNow;
        // Each submission row whose status is anything other than Reported gives one queue entry,
        // keyed by its invoice id.
        var invoiceIds = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Where(s => s.Status != ZatcaSubmissionStatus.Reported)
            .Select(s => s.SalesInvoiceId).ToListAsync(ct);
        // Keyed by id so each entry can look up its invoice; an id with no matching invoice still
        // yields an entry, with "#" plus the id, a null date and a zero total.
        var invoices = await _db.SalesInvoices.AsNoTracking().Include(i => i.Customer)
            .Where(i => invoiceIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Category comes from IsB2B when set, otherwise from whether the customer has a non-blank
        // VAT number; for a missing invoice both are null, so IsNullOrWhiteSpace(null) is true and
        // the entry becomes "simplified".
        var unreported = invoiceIds.Select(id => new ZatcaSubmissionQueueItemDto(
            0, "Invoice",
            invoices.TryGetValue(id, out var i) ? i.InvoiceNo : $"#{id}",
            "Not reported (outstanding)",
            CategorizeInvoice(i?.IsB2B ?? !string.IsNullOrWhiteSpace(i?.Customer?.VatNumber)),
            null, null, null, 0, id,
            invoices.TryGetValue(id, out var i2) ? i2.InvoiceDate : (DateTime?)null,
            invoices.TryGetValue(id, out var i3) ? i3.NetTotal : 0m,
            null, false,
            invoices.TryGetValue(id, out var i4) ? i4.Customer?.Name : null)).ToList();

        // Credit notes follow the same pattern, with the fixed category "credit" and RefundAmount
        // as the amount.
        var returnIds = await _db.ZatcaCreditNoteSubmissions.AsNoTracking()
            .Where(s => s.Status != ZatcaSubmissionStatus.Reported)
            .Select(s => s.SalesReturnId).ToListAsync(ct);
        var returns = await _db.SalesReturns.AsNoTracking().Include(r => r.Customer)
            .Where(r => returnIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, ct);
        unreported.AddRange(returnIds.Select(id => new ZatcaSubmissionQueueItemDto(
            0, "Credit Note",
            returns.TryGetValue(id, out var r) ? r.ReturnNo : $"#{id}",
            "Not reported (outstanding)", "credit",
            null, null, null, 0, id,
            returns.TryGetValue(id, out var r2) ? r2.ReturnDate : (DateTime?)null,
            returns.TryGetValue(id, out var r3) ? r3.RefundAmount : 0m,
            null, false,
            returns.TryGetValue(id, out var r4) ? r4.Customer?.Name : null)));

        // Current ZATCA go-live cutoff (null when ZATCA e-invoicing isn't enabled).
        var zatcaEnabled = await GetActiveSettingsAsync(ct) is not null;
        // The cutoff is only looked up when active settings exist; a null cutoff skips the scan
        // for never-issued documents entirely.
        var goLiveUtc   = zatcaEnabled ? await GetGoLiveUtcAsync(ct) : null;
        if (goLiveUtc.HasValue)
        {
            // Converted from UTC to local time before it is compared with InvoiceDate and
            // ReturnDate.
            var goLiveLocal = goLiveUtc.Value.ToLocalTime();
            // Only completed invoices dated on or after the cutoff that have no submission row of
            // any status; only the newest 500 are taken, so older ones beyond that cap are not
            // listed.
            var recent = await _db.SalesInvoices.AsNoTracking().Include(i => i.Customer)
                .Where(i => i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate >= goLiveLocal
                    && !_db.ZatcaInvoiceSubmissions.Any(s => s.SalesInvoiceId == i.Id))
                .OrderByDescending(i => i.InvoiceDate).Take(500).ToListAsync(ct);
            unreported.AddRange(recent.Select(i => new ZatcaSubmissionQueueItemDto(
                0, "Invoice", i.InvoiceNo, "Not issued yet",
                i.IsB2B ?? !string.IsNullOrWhiteSpace(i.Customer?.VatNumber) ? "standard" : "simplified",
                null, null,
                "This sale was never issued to ZATCA (no QR was printed). Submit it to issue and report it now.",
                0, i.Id, i.InvoiceDate, i.NetTotal, null, false, i.Customer?.Name, false,
                "NotIssued")));

            // Returns have no status filter; any return on or after the cutoff without a
            // credit-note submission is included, again capped at the newest 500.
            var recentReturns = await _db.SalesReturns.AsNoTracking().Include(r => r.Customer)
                .Where(r => r.ReturnDate >= goLiveLocal
                    && !_db.ZatcaCreditNoteSubmissions.Any(s => s.SalesReturnId == r.Id))
                .OrderByDescending(r => r.ReturnDate).Take(500).ToListAsync(ct);
            unreported.AddRange(recentReturns.Select(r => new ZatcaSubmissionQueueItemDto(
                0, "Credit Note", r.ReturnNo, "Not issued yet", "credit",
                null, null,
                "This return was never issued to ZATCA as a credit note. Submit it to issue and report it now.",
                0, r.Id, r.ReturnDate, r.RefundAmount, null, false, r.Customer?.Name, false,
                "NotIssued")));
        }

        // Reported invoice submissions whose invoice is now Voided, joined so both the submission
        // and invoice fields can fill one entry.
        var voided = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Where(s => s.Status == ZatcaSubmissionStatus.Reported)
            .Join(_db.SalesInvoices.AsNoTracking().Where(i => i.Status == SalesInvoiceStatus.Voided),
                s => s.SalesInvoiceId, i => i.Id, (s, i) => new { s, i })
            .ToListAsync(ct);

        // Unlike the other groups, voided entries carry the submission's id, UUID, submission
        // time, error, retry count and Icv.
        var mapped = unreported
            .Concat(voided.Select(x => new ZatcaSubmissionQueueItemDto(
                x.s.Id, "Invoice", x.i.InvoiceNo,
                "Reported, then voided - issue a credit note",
                x.s.DocumentType, x.s.ZatcaInvoiceUuid, x.s.SubmittedAt, x.s.ErrorMessage, x.s.RetryCount, x.s.SalesInvoiceId,
                x.i.InvoiceDate, x.i.NetTotal,
                x.s.Icv, true,
                null, false, "Voided")));

        // Voided entries sort after all others; a null Icv counts as int.MaxValue, so entries with
        // an Icv come first in ascending order, and ties go to the newest IssuedAt.
        return mapped
            .OrderBy(i => i.Stage == "Voided" ? 1 : 0)
            .ThenByDescending(i => i.IsOverdue)
            .ThenBy(i => i.Icv ?? int.MaxValue)
            .ThenByDescending(i => i.IssuedAt)
            .ToList();
    }

    /// <summary>The document type of an invoice: standard for a business buyer, else simplified.</summary>
    private static string CategorizeInvoice(bool isStandard) => isStandard ? "standard" : "simplified";
}
