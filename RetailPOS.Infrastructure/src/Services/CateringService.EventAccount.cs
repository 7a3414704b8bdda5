/*
 * Builds one catering event's account statement: loads the event with its dishes and invoices,
 * prices it, takes its billed and paid totals, lists its payments and charges, and packs these
 * into a CateringAccountDto whose due and credit figures depend on whether the event is invoiced
 * or cancelled.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    public async Task<CateringAccountDto> GetAccountAsync(int eventId, CancellationToken ct = default)
    {
        // Throws when no event has this id; read without tracking since nothing here is saved.
        var e = await _db.CateringEvents.AsNoTracking()
            .Include(x => x.Dishes)
            .Include(x => x.SalesInvoice)
            .Include(x => x.CancellationInvoice)
            .FirstOrDefaultAsync(x => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");

        var pr = await PriceAsync(e, ct);
        var m = (await MoneyByEventAsync([e.Id], ct)).GetValueOrDefault(e.Id);
        // Ordering by PaidAt then Id keeps payments with equal timestamps in a stable order.
        var payments = await _db.CateringPayments.AsNoTracking()
            .Where(p => p.EventId == eventId)
            .OrderBy(p => p.PaidAt).ThenBy(p => p.Id)
            .Select(p => new CateringPaymentDto(p.Id, p.Kind.ToString(), p.Amount, p.PaymentMode, p.ReceiptNo, p.PaidAt, p.Notes))
            .ToListAsync(ct);
        // Once invoiced or cancelled, the billed amount is what counts; before that, the priced total.
        var invoiced = e.SalesInvoiceId != null || e.CancellationInvoiceId != null || e.Status == CateringEventStatus.Cancelled;
        var billed = invoiced
            ? m.Billed
            : pr.Total;
        // Only a posted sales invoice is reported; otherwise the invoice fields stay null.
        var invoice = e.SalesInvoice is { Status: SalesInvoiceStatus.Posted } si ? si : null;
        // Due never goes negative: billed 500 and paid 650 gives 0 due and 150 credit; before
        // invoicing, all paid money counts as credit.
        return new CateringAccountDto(
            e.Id, e.EventNo, e.Status.ToString(), pr.Total, await GetChargesAsync(eventId, ct), payments, m.Paid, m.Billed,
            Math.Max(0, billed - m.Paid), invoiced ? Math.Max(0, m.Paid - m.Billed) : Math.Max(0, m.Paid),
            InvoiceId: invoice?.Id, InvoiceNo: invoice?.InvoiceNo, InvoiceTax: invoice?.TaxAmount,
            CancellationInvoiceId: e.CancellationInvoiceId, CancellationInvoiceNo: e.CancellationInvoice?.InvoiceNo);
    }
}
