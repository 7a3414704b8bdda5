/*
 * Lists the posted and voided sales of a till's open shift and takes one back so it can be
 * modified. The listing marks each invoice with a fiscal lock (ZATCA or FBR) and with a reason it
 * cannot be modified. The take-back path checks the same conditions again. It then voids an
 * unlocked invoice through the sales service, or issues a full sales return through the return
 * service when a fiscal submission exists. Both paths start from the terminal's open shift, and
 * all writes happen in the injected services.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class InvoiceAmendService : IInvoiceAmendService
{
    private readonly RetailPosDbContext _db;
    private readonly ISalesService _sales;
    private readonly ISalesReturnService _returns;

    public InvoiceAmendService(RetailPosDbContext db, ISalesService sales, ISalesReturnService returns)
    {
        _db = db;
        _sales = sales;
        _returns = returns;
    }

    public async Task<IReadOnlyList<ShiftInvoiceDto>> GetShiftInvoicesAsync(int terminalId, CancellationToken ct = default)
    {
        var shift = await OpenShiftAsync(terminalId, ct);
        // With no open shift the till gets an empty list rather than an error.
        if (shift is null) return Array.Empty<ShiftInvoiceDto>();

        var rows = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.ShiftSessionId == shift.Id
                && (i.Status == SalesInvoiceStatus.Posted || i.Status == SalesInvoiceStatus.Voided))
            .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id)
            .Select(i => new { i.Id, i.InvoiceNo, i.InvoiceDate, Customer = i.Customer.Name,
                               Items = i.Lines.Count, i.NetTotal, i.PaymentMode, i.Status })
            .ToListAsync(ct);

        var ids = rows.Select(i => i.Id).ToList();
        var zatcaLocked = await ZatcaLockedAsync(ids, ct);
        var fbrLocked = await FbrLockedAsync(ids, ct);
        // Holds the distinct ids of invoices that at least one sales return already points to.
        var withReturns = await _db.SalesReturns.AsNoTracking()
            .Where(r => ids.Contains(r.OriginalSalesInvoiceId)).Select(r => r.OriginalSalesInvoiceId).Distinct()
            .ToListAsync(ct);

        return rows.Select(i =>
        {
            // ZATCA takes precedence when an invoice has both kinds of submission; an empty string
            // means no fiscal lock.
            var fiscal = zatcaLocked.Contains(i.Id) ? "ZATCA" : fbrLocked.Contains(i.Id) ? "FBR" : "";
            // A null reason marks the row as modifiable; a cancelled sale is reported before an
            // existing return.
            var reason = i.Status != SalesInvoiceStatus.Posted ? "This sale was cancelled."
                : withReturns.Contains(i.Id) ? "This sale already has a return - use Sales Return for further changes."
                : null;
            return new ShiftInvoiceDto(i.Id, i.InvoiceNo, i.InvoiceDate, i.Customer, i.Items,
                i.NetTotal, i.PaymentMode.ToString(), i.Status.ToString(), fiscal, reason);
        }).ToList();
    }

    public async Task<AmendResultDto> TakeBackForModifyAsync(int invoiceId, int terminalId, int userId, string reason, CancellationToken ct = default)
    {
        // The trimmed reason is written into the void or return note, so blank text is refused up
        // front.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required to modify a sale - it is kept in the audit trail.");

        var shift = await OpenShiftAsync(terminalId, ct)
            ?? throw new InvalidOperationException("No shift is open on this till - only sales of the open shift can be modified.");

        var invoice = await _db.SalesInvoices.AsNoTracking().Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");

        // These checks repeat the listing's rules, because the invoice may have changed since the
        // list was shown.
        if (invoice.ShiftSessionId != shift.Id)
            throw new InvalidOperationException("Only sales of this till's open shift can be modified - this sale belongs to another shift.");
        if (invoice.Status != SalesInvoiceStatus.Posted)
            throw new InvalidOperationException("This sale was already cancelled.");
        if (await _db.SalesReturns.AnyAsync(r => r.OriginalSalesInvoiceId == invoiceId, ct))
            throw new InvalidOperationException("This sale already has a return - use Sales Return for further changes.");

        // FBR is checked first and ZATCA is queried only when FBR finds nothing; the result is the
        // same either way.
        var locked = (await FbrLockedAsync(new List<int> { invoiceId }, ct)).Count > 0;
        if (!locked) locked = (await ZatcaLockedAsync(new List<int> { invoiceId }, ct)).Count > 0;

        string mode;
        string? creditNoteNo = null;

        if (locked)
        {
            // Cash and Credit refund the same way they were paid; any other payment mode is
            // refunded as Adjust.
            var refund = invoice.PaymentMode switch
            {
                PaymentMode.Cash => RefundMode.Cash,
                PaymentMode.Credit => RefundMode.Credit,
                _ => RefundMode.Adjust
            };
            // Returns the full quantity of every line with a positive Qty, so the credit note
            // reverses the whole sale while the fiscally reported invoice stays posted.
            var result = await _returns.CreateReturnAsync(new CreateSalesReturnDto(
                invoiceId,
                refund.ToString(),
                "Modified invoice: " + reason.Trim(),
                invoice.Lines.Where(l => l.Qty > 0)
                    .Select(l => new SalesReturnLineInputDto(l.Id, l.Qty, "Invoice modified")).ToList()), userId, ct);
            mode = "CreditNote";
            creditNoteNo = result.ReturnNo;
        }
        else
        {
            await _sales.VoidInvoiceAsync(invoiceId, userId, "Modified invoice: " + reason.Trim(), ct);
            mode = "Voided";
        }

        // The invoice is re-read through the sales service so the caller receives its state after
        // the void or return.
        var updated = await _sales.GetByIdAsync(invoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");
        return new AmendResultDto(mode, creditNoteNo, updated);
    }

    /// <summary>
    /// An invoice counts as FBR-locked when a submission for it carries a non-empty FBR invoice
    /// number.
    /// </summary>
    private async Task<HashSet<int>> FbrLockedAsync(List<int> invoiceIds, CancellationToken ct) =>
        (await _db.FbrInvoiceSubmissions.AsNoTracking()
            .Where(s => invoiceIds.Contains(s.SalesInvoiceId) && s.FbrInvoiceNumber != null && s.FbrInvoiceNumber != "")
            .Select(s => s.SalesInvoiceId).ToListAsync(ct)).ToHashSet();

    /// <summary>
    /// If a terminal somehow has several open shifts, the one opened most recently is used.
    /// </summary>
    private Task<ShiftSession?> OpenShiftAsync(int terminalId, CancellationToken ct) =>
        _db.ShiftSessions.AsNoTracking()
            .Where(s => s.TerminalId == terminalId && s.Status == ShiftStatus.Open)
            .OrderByDescending(s => s.OpenedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// An invoice counts as ZATCA-locked once it has signed XML, even before clearance, or once its
    /// status is Cleared.
    /// </summary>
    private async Task<HashSet<int>> ZatcaLockedAsync(List<int> invoiceIds, CancellationToken ct) =>
        (await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Where(s => invoiceIds.Contains(s.SalesInvoiceId)
                && (s.SignedXml != null || s.Status == ZatcaSubmissionStatus.Cleared))
            .Select(s => s.SalesInvoiceId).ToListAsync(ct)).ToHashSet();
}
