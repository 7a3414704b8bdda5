/*
 * Builds read-only print data for receipts, credit notes, per-invoice return lists and customer or
 * supplier account statements. Each public method runs its own no-tracking queries, one after
 * another, against the one injected context. Each returns null when its root record is missing.
 * Both statement methods gather ledger movements as date, number, description, debit and credit
 * tuples and hand them to the shared Statement helper, which derives the opening and running
 * balances. The receipt footer balance sums the same ledger parts as the customer statement, but
 * cut off at the receipt's own invoice.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class DocumentPrintDataService : IDocumentPrintDataService
{
    /// <summary>
    /// Shared by every query in the class; each query is awaited before the next starts, so the
    /// context never runs two operations at once.
    /// </summary>
    private readonly RetailPosDbContext _db;

    public DocumentPrintDataService(RetailPosDbContext db) => _db = db;

    /** Full payment/VAT picture for the receipt footer — loaded as its own query. */
    public async Task<ReceiptExtrasDto?> GetReceiptExtrasAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        // Projects only the footer columns; cashier and terminal come back null when their
        // navigations are absent.
        var inv = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Id == salesInvoiceId)
            .Select(s => new
            {
                s.Id, s.InvoiceDate, s.CustomerId, s.NetTotal, s.AmountPaid,
                s.ChangeGiven, s.RoundingAmount, s.Status,
                Cashier    = s.SalesPerson != null ? s.SalesPerson.FullName : null,
                Terminal   = s.ShiftSession != null && s.ShiftSession.Terminal != null ? s.ShiftSession.Terminal.Name : null
            })
            .FirstOrDefaultAsync(ct);
        if (inv is null) return null;

        // No matching customer row leaves cust null, which the next step treats as a walk-in.
        var cust = await _db.Customers.AsNoTracking()
            .Where(x => x.Id == inv.CustomerId)
            .Select(x => new { x.Code, x.Phone, Vat = x.VatNumber ?? x.CnicOrTaxNo,
                               x.Type, x.OpeningBalance, x.LoyaltyPoints })
            .FirstOrDefaultAsync(ct);

        // Walk-in customers get no balances, no customer code and zero loyalty points.
        bool walkIn = cust is null || cust.Type == CustomerAccountType.WalkIn;
        decimal? custBal = null, balBefore = null;
        if (!walkIn)
        {
            // Same ledger the Statement of Account uses: opening + invoices − payments − returns.
            var invSum = await _db.SalesInvoices.AsNoTracking()
                .Where(s => s.CustomerId == inv.CustomerId && s.Status == SalesInvoiceStatus.Completed
                            && (s.InvoiceDate < inv.InvoiceDate
                                || (s.InvoiceDate == inv.InvoiceDate && s.Id <= inv.Id)))
                .SumAsync(s => s.NetTotal - (s.AmountPaid - s.ChangeGiven), ct);
            // Inclusive date bound with no Id tiebreak, so a payment dated at the invoice's exact
            // timestamp is counted.
            var paySum = await _db.CustomerPayments.AsNoTracking()
                .Where(p => p.CustomerId == inv.CustomerId && p.PaymentDate <= inv.InvoiceDate)
                .SumAsync(p => p.Amount, ct);
            // Only approved returns refunded to the customer's credit balance lower what they owe.
            var retSum = await _db.SalesReturns.AsNoTracking()
                .Where(r => r.CustomerId == inv.CustomerId
                            && r.RefundMode == RefundMode.CreditBalance
                            && r.ApprovalStatus == ApprovalStatus.Approved
                            && r.ReturnDate <= inv.InvoiceDate)
                .SumAsync(r => r.RefundAmount, ct);
            // cust is non-null here because walkIn is false only when a customer row was found.
            var net = cust!.OpeningBalance + invSum - paySum - retSum;
            custBal = net;
            // Balance standing before this bill = net minus this bill's own contribution.
            var due = inv.Status == SalesInvoiceStatus.Completed
                    ? inv.NetTotal - (inv.AmountPaid - inv.ChangeGiven) : 0m;

            // A non-completed invoice was excluded from invSum, so its due is 0. For a completed
            // one: net 500, due 40 gives 460 before this bill.
            balBefore = net - due;
        }

        // Lines are ordered by Id so the output order is stable; product, unit and category fields
        // are read through navigations inside the SQL projection.
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == salesInvoiceId)
            .OrderBy(l => l.Id)
            .Select(l => new ReceiptLineExtraDto(
                l.Id, l.Product.Code, l.Product.Barcode, l.Product.NameArabic, l.Product.NameUrdu,
                l.Unit != null ? l.Unit.Abbreviation : null, l.DiscountPct, l.TaxPct, l.Product.SalePrice,
                l.Product.Category != null ? l.Product.Category.Name : null, l.ProductId))
            .ToListAsync(ct);

        // Loyalty reads as walkIn ? 0 : (LoyaltyPoints ?? 0), because ?? binds tighter than the
        // conditional.
        return new ReceiptExtrasDto(
            inv.Cashier, inv.Terminal, walkIn ? null : cust?.Code, cust?.Phone, cust?.Vat, walkIn,
            balBefore, custBal, walkIn ? 0 : cust?.LoyaltyPoints ?? 0, inv.RoundingAmount, lines);
    }

    public async Task<CreditNotePrintDto?> GetCreditNoteAsync(int salesReturnId, CancellationToken ct = default)
    {
        // Loads the return with each line's invoice line, product and unit, because the print
        // lines are built in memory below.
        var r = await _db.SalesReturns.AsNoTracking()
            .Include(x => x.OriginalSalesInvoice)
            .Include(x => x.Customer)
            .Include(x => x.Lines).ThenInclude(l => l.SalesInvoiceLine).ThenInclude(l => l.Product)
            .Include(x => x.Lines).ThenInclude(l => l.SalesInvoiceLine).ThenInclude(l => l.Unit)
            .FirstOrDefaultAsync(x => x.Id == salesReturnId, ct);
        // Unknown return id yields null.
        if (r is null) return null;

        // Highest Id wins when a return has several credit-note submissions.
        var zatca = await _db.ZatcaCreditNoteSubmissions.AsNoTracking()
            .Where(s => s.SalesReturnId == salesReturnId)
            .OrderByDescending(s => s.Id)
            .FirstOrDefaultAsync(ct);

        // Links back to the ORIGINAL invoice's ZATCA record (not a new one).
        var origUuid = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .Where(s => s.SalesInvoiceId == r.OriginalSalesInvoiceId)
            .Select(s => s.ZatcaInvoiceUuid)
            .FirstOrDefaultAsync(ct);

        // Lines with zero return quantity are dropped. A line with no invoice line prints product
        // id 0, empty name and unit, and 0 tax.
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

        // False when there is no submission or its document type is anything other than standard,
        // ignoring case.
        var isStandard = string.Equals(zatca?.DocumentType, "standard", StringComparison.OrdinalIgnoreCase);

        // The original invoice number falls back to empty and its date to the return date when no
        // invoice was loaded.
        return new CreditNotePrintDto(
            r.Id, r.ReturnNo, r.ReturnDate, r.ApprovalStatus.ToString(),
            r.OriginalSalesInvoiceId, r.OriginalSalesInvoice?.InvoiceNo ?? "",
            r.OriginalSalesInvoice?.InvoiceDate ?? r.ReturnDate,
            origUuid,
            r.CustomerId, r.Customer?.Name ?? "",
            r.RefundMode.ToString(), r.RefundAmount, r.Notes,
            zatca?.ZatcaInvoiceUuid, zatca?.QrBase64,
            ZatcaStatus(zatca, isStandard), zatca?.Icv, isStandard,
            lines);
    }

    /** Reported / cleared (standard) / waiting */
    private static string? ZatcaStatus(Domain.Entities.ZatcaCreditNoteSubmission? s, bool isStandard)
        => s is null ? null
            : s.Status == Domain.Entities.ZatcaSubmissionStatus.Approved
                ? (isStandard ? "Cleared" : "Reported")
                : s.SignedXml is not null ? "Waiting" : null;

    /// <summary>
    /// Lists every return raised against the invoice, whatever its approval status, ordered by date
    /// and then Id; no returns gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SalesReturnSummaryDto>> GetReturnsForInvoiceAsync(
        int salesInvoiceId, CancellationToken ct = default)
    {
        var rows = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.OriginalSalesInvoiceId == salesInvoiceId)
            .OrderBy(r => r.ReturnDate).ThenBy(r => r.Id)
            .Select(r => new
            {
                r.Id, r.ReturnNo, r.ReturnDate, r.RefundAmount, r.RefundMode
            })
            .ToListAsync(ct);
        // Enum-to-string conversion happens in memory, after the rows are fetched.
        return rows.Select(r => new SalesReturnSummaryDto(
                r.Id, r.ReturnNo, r.ReturnDate, r.RefundAmount,
                r.RefundMode.ToString())).ToList();
    }

    public async Task<AccountStatementDto?> GetCustomerStatementAsync(
        int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Unknown customer yields null.
        var c = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == customerId, ct);
        if (c is null) return null;
        // Exclusive bound at midnight after toDate's day, so toDate at 15:30 still includes that
        // whole day. No lower bound is applied, so rows before the window reach Statement and feed
        // the opening balance.
        var end = toDate.Date.AddDays(1);

        // Everything that moves a customer's ledger.
        var invs = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate < end)
            .Select(s => new { s.InvoiceDate, s.InvoiceNo, s.NetTotal, AmountPaid = s.AmountPaid - s.ChangeGiven, s.PaymentMode })
            .ToListAsync(ct);

        var pays = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId && p.PaymentDate < end)
            .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount, p.PaymentMode, p.Reference })
            .ToListAsync(ct);

        // Only approved returns credited to the account count, matching the receipt balance rule.
        var rets = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.RefundMode == RefundMode.CreditBalance
                        && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < end)
            .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
            .ToListAsync(ct);

        // A debit raises the balance and a credit lowers it.
        var rows = new List<(DateTime d, string no, string desc, decimal dr, decimal cr)>();
        // An invoice debits its net total and credits the cash kept at the till, so a fully paid
        // cash sale nets to zero.
        rows.AddRange(invs.Select(i => (i.InvoiceDate, i.InvoiceNo, $"Sales invoice ({i.PaymentMode})",
            i.NetTotal, i.AmountPaid)));
        rows.AddRange(pays.Select(p => (p.PaymentDate, p.ReceiptNo,
            $"Payment ({p.PaymentMode})" + (string.IsNullOrWhiteSpace(p.Reference) ? "" : $" {p.Reference}"),
            0m, p.Amount)));
        rows.AddRange(rets.Select(r => (r.ReturnDate, r.ReturnNo, "Return credited to account", 0m, r.RefundAmount)));

        // Address joins only the non-blank parts, so a blank city gives just the address; an
        // all-blank result becomes null in Statement.
        return Statement(c.Id, c.Name, c.Code, c.Phone,
            string.Join(", ", new[] { c.Address, c.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
            c.VatNumber, c.OpeningBalance, fromDate, toDate, rows);
    }

    public async Task<AccountStatementDto?> GetSupplierStatementAsync(
        int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplierId, ct);
        // Unknown supplier yields null.
        if (s is null) return null;
        var end = toDate.Date.AddDays(1);

        // The supplier's list balance: opening + invoices − payments − credited returns.
        var invs = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == supplierId && i.Status != PurchaseInvoiceStatus.Voided && i.InvoiceDate < end)
            .Select(i => new { i.InvoiceDate, i.InvoiceNo, i.TotalAmount, i.PaidAmount })
            .ToListAsync(ct);
        var pays = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && p.PaymentDate < end)
            .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount })
            .ToListAsync(ct);
        // Keeps approved returns whose refund mode equals the enum's default value, dated before
        // the exclusive end.
        var rets = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId && r.RefundMode == default
                        && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < end)
            .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
            .ToListAsync(ct);

        var rows = new List<(DateTime d, string no, string desc, decimal dr, decimal cr)>();
        // Same sign convention as the customer ledger: the invoice total is debited and the amount
        // already paid is credited.
        rows.AddRange(invs.Select(i => (i.InvoiceDate, i.InvoiceNo, "Purchase invoice", i.TotalAmount, i.PaidAmount)));
        rows.AddRange(pays.Select(p => (p.PaymentDate, p.ReceiptNo, "Payment", 0m, p.Amount)));
        rows.AddRange(rets.Select(r => (r.ReturnDate, r.ReturnNo, "Return (credit note)", 0m, r.RefundAmount)));

        // The supplier's NTN number fills the statement's VAT field.
        return Statement(s.Id, s.Name, s.Code, s.Phone,
            string.Join(", ", new[] { s.Address, s.City }.Where(x => !string.IsNullOrWhiteSpace(x))),
            s.NtnNumber, s.OpeningBalance, fromDate, toDate, rows);
    }

    private static AccountStatementDto Statement(
        int id, string name, string code, string phone, string address, string? vat,
        decimal accountOpening, DateTime fromDate, DateTime toDate,
        List<(DateTime d, string no, string desc, decimal dr, decimal cr)> rows)
    {
        // Window start is truncated to midnight, so a row on fromDate at any time falls inside the
        // window.
        var start = fromDate.Date;

        // Account opening balance + everything strictly before the window.
        var opening = accountOpening
            + rows.Where(r => r.d < start).Sum(r => r.dr - r.cr);

        var running = opening;
        var lines = new List<AccountStatementLineDto>();
        // Sorting by date and then ordinal document number gives a fixed order for rows with the
        // same timestamp.
        foreach (var r in rows.Where(r => r.d >= start).OrderBy(r => r.d).ThenBy(r => r.no, StringComparer.Ordinal))
        {
            // Example: opening 130, invoice debit 50 gives 180, then payment credit 30 gives 150.
            running += r.dr - r.cr;
            lines.Add(new AccountStatementLineDto(r.d, r.no, r.desc, r.dr, r.cr, running));
        }

        // Closing balance is the final running value; with no rows in the window it equals the
        // opening, and both totals are 0.
        return new AccountStatementDto(
            id, name, code, phone, string.IsNullOrWhiteSpace(address) ? null : address, vat,
            start, toDate.Date, opening, lines,
            lines.Sum(l => l.Debit), lines.Sum(l => l.Credit), running);
    }
}
