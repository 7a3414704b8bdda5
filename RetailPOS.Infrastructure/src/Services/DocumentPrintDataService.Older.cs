/*
 * Reads credit notes, an invoice's returns, and customer and supplier account statements from the
 * database, and shapes them into print DTOs. The credit-note path loads the return with its
 * invoice lines. It then fetches the latest credit-note submission and the original invoice's UUID
 * in separate queries, and derives a status string from that submission. Both statement methods
 * merge invoices, payments and approved account-credited returns up to the end of the requested
 * day into one list of debit/credit rows. The shared Statement helper then splits that list into
 * an opening balance and running-balance lines.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Builds the print DTOs for the reprint surfaces from the live database
/// (read-only, no tracking).
/// </summary>
public class DocumentPrintDataService : IDocumentPrintDataService
{
    /// <summary>
    /// Every query below reads through AsNoTracking, so no entity loaded here is change-tracked by
    /// this context.
    /// </summary>
    private readonly RetailPosDbContext _db;

    public DocumentPrintDataService(RetailPosDbContext db) => _db = db;

    public async Task<CreditNotePrintDto?> GetCreditNoteAsync(
        int salesReturnId, CancellationToken ct = default)
    {
        // Lines is included twice because each ThenInclude chain follows one branch; the second
        // chain brings Unit alongside Product. An unknown id returns null before any submission
        // lookup runs.
        var r = await _db.SalesReturns.AsNoTracking()
            .Include(x => x.OriginalSalesInvoice)
            .Include(x => x.Customer)
            .Include(x => x.Lines).ThenInclude(l => l.SalesInvoiceLine)
                .ThenInclude(l => l!.Product)
            .Include(x => x.Lines).ThenInclude(l => l.SalesInvoiceLine)
                .ThenInclude(l => l!.Unit)
            .FirstOrDefaultAsync(x => x.Id == salesReturnId, ct);
        if (r is null) return null;

        // ZATCA record for the credit note (if submitted)
        var zatca = await _db.ZatcaCreditNoteSubmissions.AsNoTracking()
            .Where(s => s.SalesReturnId == salesReturnId)
            .OrderByDescending(s => s.Id)
            .FirstOrDefaultAsync(ct);

        // Original invoice UUID for the billing reference
        var originalInvoiceUuid = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Where(s => s.SalesInvoiceId == r.OriginalSalesInvoiceId)
            .Select(s => s.ZatcaInvoiceUuid)
            .FirstOrDefaultAsync(ct);

        // Lines with a ReturnQty of zero or less are dropped, and Id order keeps entry order. A
        // missing invoice line prints as product 0 with empty name and unit and 0% tax.
        var lines = r.Lines
            .Where(l => l.ReturnQty > 0)
            .OrderBy(l => l.Id)
            .Select(l => new CreditNotePrintLineDto(
                l.SalesInvoiceLine?.ProductId ?? 0,
                l.SalesInvoiceLine?.Product?.Name ?? "",
                l.SalesInvoiceLine?.Unit?.Abbreviation ?? "",
                l.ReturnQty,
                l.SalesInvoiceLine?.TaxPct ?? 0m,
                l.Amount,
                l.Reason))
            .ToList();

        // The match ignores case; with no submission, zatca is null, the comparison is false, and
        // the note is treated as not standard.
        var isStandard =
            string.Equals(zatca?.DocumentType, "standard", StringComparison.OrdinalIgnoreCase);

        // The invoice date falls back to the return date when the original invoice did not load,
        // so the DTO always gets a date.
        return new CreditNotePrintDto(
            r.Id,
            r.ReturnNo,
            r.ReturnDate,
            r.ApprovalStatus.ToString(),
            r.OriginalSalesInvoiceId,
            r.OriginalSalesInvoice?.InvoiceNo ?? "",
            r.OriginalSalesInvoice?.InvoiceDate ?? r.ReturnDate,
            originalInvoiceUuid,
            r.CustomerId,
            r.Customer?.Name ?? "",
            r.RefundMode.ToString(),
            r.RefundAmount,
            r.Notes,
            zatca?.ZatcaInvoiceUuid,
            zatca?.QrBase64,
            ZatcaStatus(zatca, isStandard),
            zatca?.Icv,
            isStandard,
            lines);
    }

    /// <summary>
    /// Credit-note e-invoicing status: Cleared or Reported once submitted successfully,
    /// Waiting while only signed.
    /// </summary>
    private static string? ZatcaStatus(Domain.Entities.ZatcaCreditNoteSubmission? s, bool isStandard)
    {
        if (s is null) return null;
        if (s.Status == Domain.Entities.ZatcaSubmissionStatus.Success)
            return isStandard ? "Cleared" : "Reported";
        // A submission that is not Success but has signed XML reads "Waiting"; one without signed
        // XML yields null, the same as no submission at all.
        return s.SignedXml is not null ? "Waiting" : null;
    }

    public async Task<IReadOnlyList<SalesReturnSummaryDto>> GetReturnsForInvoiceAsync(
        int salesInvoiceId, CancellationToken ct = default)
    {
        // Only the needed columns are projected in the query, and the enum is turned into text in
        // memory afterwards. Date then Id order keeps same-day returns in a stable sequence.
        var rows = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.OriginalSalesInvoiceId == salesInvoiceId)
            .OrderBy(r => r.ReturnDate).ThenBy(r => r.Id)
            .Select(r => new
            {
                r.Id, r.ReturnNo, r.ReturnDate, r.RefundAmount, r.RefundMode
            })
            .ToListAsync(ct);

        return rows.Select(r => new SalesReturnSummaryDto(
                r.Id, r.ReturnNo, r.ReturnDate, r.RefundAmount, r.RefundMode.ToString()))
            .ToList();
    }

    // -- Statements ----------------------------------------------------------

    public async Task<AccountStatementDto?> GetCustomerStatementAsync(
        int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // A missing customer gives null; otherwise every source is read with only an upper date
        // bound, because earlier rows feed the opening balance.
        var c = await _db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == customerId, ct);
        if (c is null) return null;

        // Sales are debits; cash taken on the invoice, payments and returns
        // credited to the account are credits.
        var end = toDate.Date.AddDays(1);
        // The end bound is midnight after toDate's day, so a toDate at 15:30 still includes
        // everything on that day. Cash is AmountPaid minus ChangeGiven: a net 100 paid with 120
        // and 20 change posts debit 100 and credit 100, leaving the balance unchanged.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status != Domain.Enums.SalesInvoiceStatus.Cancelled
                        && s.InvoiceDate < end)
            .Select(s => new { s.InvoiceDate, s.InvoiceNo, s.NetTotal, Cash = s.AmountPaid - s.ChangeGiven, s.PaymentMode })
            .ToListAsync(ct);
        var payments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId && p.PaymentDate < end)
            .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount, p.PaymentMode, p.Reference })
            .ToListAsync(ct);
        // Only approved returns refunded AgainstNextInvoice reach the statement; other refund
        // modes do not credit the account here.
        var returns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                        && r.RefundMode == Domain.Enums.RefundMode.AgainstNextInvoice
                        && r.ApprovalStatus == Domain.Enums.ApprovalStatus.Approved
                        && r.ReturnDate < end)
            .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
            .ToListAsync(ct);

        // Each row is date, document number, description, debit, credit; debits raise the balance
        // and credits lower it.
        var raw = new List<(DateTime D, string No, string Desc, decimal Debit, decimal Credit)>();
        raw.AddRange(invoices.Select(i => (i.InvoiceDate, i.InvoiceNo,
            "Sales invoice (" + i.PaymentMode + ")", i.NetTotal, i.Cash)));
        raw.AddRange(payments.Select(p => (p.PaymentDate, p.ReceiptNo,
            "Payment (" + p.PaymentMode + ")" + (string.IsNullOrWhiteSpace(p.Reference) ? "" : " " + p.Reference),
            0m, p.Amount)));
        raw.AddRange(returns.Select(r => (r.ReturnDate, r.ReturnNo, "Return credited to account", 0m, r.RefundAmount)));

        // Address joins the non-blank parts of address and city with ", "; when both are blank the
        // empty string becomes null inside Statement.
        return Statement(c.Id, c.Name, c.Code, c.Phone,
            string.Join(", ", new[] { c.Address, c.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
            c.VatNumber, c.OpeningBalance, fromDate, toDate, raw);
    }

    public async Task<AccountStatementDto?> GetSupplierStatementAsync(
        int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == supplierId, ct);
        if (s is null) return null;

        var end = toDate.Date.AddDays(1);
        // Cancelled purchase invoices are excluded; each remaining invoice posts its total as a
        // debit and its paid amount as a credit, using the same sign rule as customers.
        var invoices = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == supplierId
                        && i.Status != Domain.Enums.PurchaseInvoiceStatus.Cancelled && i.InvoiceDate < end)
            .Select(i => new { i.InvoiceDate, i.InvoiceNo, i.TotalAmount, i.PaidAmount })
            .ToListAsync(ct);
        var payments = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && p.PaymentDate < end)
            .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount })
            .ToListAsync(ct);
        var returns = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId
                        && r.RefundMode == Domain.Enums.RefundMode.AgainstNextInvoice
                        && r.ApprovalStatus == Domain.Enums.ApprovalStatus.Approved
                        && r.ReturnDate < end)
            .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
            .ToListAsync(ct);

        var raw = new List<(DateTime D, string No, string Desc, decimal Debit, decimal Credit)>();
        raw.AddRange(invoices.Select(i => (i.InvoiceDate, i.InvoiceNo, "Purchase invoice", i.TotalAmount, i.PaidAmount)));
        raw.AddRange(payments.Select(p => (p.PaymentDate, p.ReceiptNo, "Payment", 0m, p.Amount)));
        raw.AddRange(returns.Select(r => (r.ReturnDate, r.ReturnNo, "Return (credit note)", 0m, r.RefundAmount)));

        // The supplier's NtnNumber fills the DTO's VAT slot.
        return Statement(s.Id, s.Name, s.Code, s.Phone,
            string.Join(", ", new[] { s.Address, s.City }.Where(x => !string.IsNullOrWhiteSpace(x))),
            s.NtnNumber, s.OpeningBalance, fromDate, toDate, raw);
    }

    private static AccountStatementDto Statement(
        int id, string name, string code, string? phone, string? address, string? vat,
        decimal accountOpening, DateTime fromDate, DateTime toDate,
        List<(DateTime D, string No, string Desc, decimal Debit, decimal Credit)> rows)
    {
        var start = fromDate.Date;
        // Rows dated before fromDate's day fold into the opening: an account opening of 500 plus
        // an earlier invoice of 200 with 50 paid gives 650.
        var opening = accountOpening + rows.Where(r => r.D < start).Sum(r => r.Debit - r.Credit);

        var running = opening;
        var lines = new List<AccountStatementLineDto>();
        // Rows sharing a timestamp are ordered by ordinal document number, so the running balance
        // comes out the same on every reprint.
        foreach (var r in rows.Where(r => r.D >= start).OrderBy(r => r.D).ThenBy(r => r.No, StringComparer.Ordinal))
        {
            // Starting from 650, a 100 invoice makes 750 and a later 300 payment makes 450.
            running += r.Debit - r.Credit;
            lines.Add(new AccountStatementLineDto(r.D, r.No, r.Desc, r.Debit, r.Credit, running));
        }

        // The totals cover in-range lines only. The closing balance is the last running value,
        // which equals the opening when the period has no lines.
        return new AccountStatementDto(
            id, name, code, phone, string.IsNullOrWhiteSpace(address) ? null : address, vat,
            start, toDate.Date, opening, lines,
            lines.Sum(l => l.Debit), lines.Sum(l => l.Credit), running);
    }
}
