/*
 * Gathers, for one shift session, every document that moved cash through its till, plus all its
 * completed sales grouped by payment mode, into one ShiftDocs result. It loads the shift, fixes a
 * time window from opening to close or to the current time, then runs one no-tracking query per
 * source on the shared _db context, awaiting each before the next. Sources stored with a shift id
 * are matched by that id. The others are matched by the window and by the shift's terminal or no
 * terminal. Each result becomes ShiftDoc rows under a fixed category key.
 */
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Throws KeyNotFoundException for an unknown id before any other query runs. Otherwise it
    /// returns every category key, even when a category's list is empty.
    /// </summary>
    private async Task<ShiftDocs> GetShiftDocsAsync(int shiftId, CancellationToken ct = default)
    {
        // Terminal and User are included only to build the subtitle at the end.
        var shift = await _db.ShiftSessions.AsNoTracking()
            .Include(s => s.Terminal)
            .Include(s => s.User)
            .FirstOrDefaultAsync(s => s.Id == shiftId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftId} not found.");

        // A shift that is still open uses the local time of this call as its end. Calling the
        // method again later can therefore pick up more records. All window checks below include
        // both ends.
        var windowEnd = shift.ClosedAt ?? DateTime.Now;
        var terminalId = shift.TerminalId;
        var shiftUserId = shift.UserId;
        // Keys set below are Sales, Receipts, Refunds, Purchases, SupplierPayments, Expenses,
        // Salaries and CashDrops. Each key is assigned exactly once.
        var map = new Dictionary<string, List<ShiftDoc>>();

        // Cash sales recorded against this shift
        var cashSales = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.ShiftSessionId == shift.Id
                        && s.Status == SalesInvoiceStatus.Completed
                        && (s.PaymentMode == PaymentMode.Cash
                            || s.PaymentMode == PaymentMode.Credit
                            || (s.PaymentMode == PaymentMode.Split && !s.Payments.Any())))
            .Select(s => new
            {
                s.InvoiceDate,
                s.InvoiceNo,
                Customer = s.Customer != null ? s.Customer.Name : "",
                Amount = s.AmountPaid - s.ChangeGiven,
            })
            .ToListAsync(ct);

        // Cash portion of mixed-payment sales recorded against this shift
        var cashSalesMixed = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.ShiftSessionId == shift.Id
                        && s.Status == SalesInvoiceStatus.Completed
                        && s.PaymentMode == PaymentMode.Split
                        && s.Payments.Any())
            .Select(s => new
            {
                s.InvoiceDate,
                s.InvoiceNo,
                Customer = s.Customer != null ? s.Customer.Name : "",
                Amount = s.Payments.Where(p => p.Mode == PaymentMode.Cash).Sum(p => p.Amount) - s.ChangeGiven,
            })
            .ToListAsync(ct);

        // Zero-amount rows are dropped here. For example, a Credit invoice with AmountPaid 0 and
        // ChangeGiven 0 nets to 0 and is removed. A cash invoice paid 50 with change 7.5 is kept
        // as 42.5. In a mixed invoice, ChangeGiven is subtracted from the cash portion only.
        map["Sales"] = cashSales.Concat(cashSalesMixed)
            .Where(s => s.Amount != 0)
            .Select(s => new ShiftDoc(s.InvoiceDate, s.InvoiceNo, $"Sales invoice - {s.Customer}", s.Amount))
            .ToList();

        // Cash payments received during the window
        var cashReceipts = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentMode == PaymentMode.Cash
                        && p.PaymentDate >= shift.OpenedAt && p.PaymentDate <= windowEnd
                        && (p.TerminalId == terminalId || p.TerminalId == null))
            .Select(p => new
            {
                p.PaymentDate,
                p.ReceiptNo,
                Customer = p.Customer != null ? p.Customer.Name : "",
                p.Amount,
            })
            .ToListAsync(ct);
        // Receipts that have no terminal match every terminal's shift whose window covers them.
        // The same holds for purchases, supplier payments, expenses and salaries below. Receipt
        // amounts are not filtered for zero.
        map["Receipts"] = cashReceipts
            .Select(p => new ShiftDoc(p.PaymentDate, p.ReceiptNo, $"Payment received - {p.Customer}", p.Amount))
            .ToList();

        // Sales returns refunded in cash: by this cashier during the window,
        // or against this shift's invoices when no creator is recorded
        var cashRefunds = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == RefundMode.Cash
                        && r.ApprovalStatus == ApprovalStatus.Approved
                        && (r.CreatedByUserId != null
                            ? r.CreatedByUserId == shiftUserId
                              && r.ReturnDate >= shift.OpenedAt && r.ReturnDate <= windowEnd
                            : r.OriginalSalesInvoice!.ShiftSessionId == shift.Id))
            .Select(r => new
            {
                r.ReturnDate,
                r.ReturnNo,
                r.RefundAmount,
            })
            .ToListAsync(ct);
        // Returns are matched through the cashier or the original invoice, not through the
        // terminal. A return with a recorded creator counts only if that user also ran this shift
        // and the return date falls inside the window.
        map["Refunds"] = cashRefunds
            .Select(r => new ShiftDoc(r.ReturnDate, r.ReturnNo, "Sales return refunded in cash", r.RefundAmount))
            .ToList();

        // Cash paid to suppliers on this till's shift
        var purchaseInvoices = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.PaymentMode == PaymentMode.Cash
                        && p.InvoiceDate >= shift.OpenedAt && p.InvoiceDate <= windowEnd
                        && (p.TerminalId == terminalId || p.TerminalId == null))
            .Select(p => new
            {
                p.InvoiceDate,
                p.InvoiceNo,
                Supplier = p.Supplier != null ? p.Supplier.Name : "",
                Amount = p.PaidAmount,
            })
            .ToListAsync(ct);

        // Cash portion of mixed-payment purchase invoices during the window
        var purchaseInvoicesMixed = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.PaymentMode == PaymentMode.Split
                        && p.InvoiceDate >= shift.OpenedAt && p.InvoiceDate <= windowEnd
                        && (p.TerminalId == terminalId || p.TerminalId == null))
            .Select(p => new
            {
                p.InvoiceDate,
                p.InvoiceNo,
                Supplier = p.Supplier != null ? p.Supplier.Name : "",
                Amount = p.Payments.Where(x => x.Mode == PaymentMode.Cash).Sum(x => x.Amount),
            })
            .ToListAsync(ct);

        // Mixed purchases contribute only their cash payment lines. For example, a Split invoice
        // paid entirely by another mode sums to 0 and is removed by the zero filter here.
        // Cash-mode purchases use PaidAmount, so an unpaid cash invoice with PaidAmount 0 is also
        // dropped.
        map["Purchases"] = purchaseInvoices.Concat(purchaseInvoicesMixed)
            .Where(p => p.Amount != 0)
            .Select(p => new ShiftDoc(p.InvoiceDate, p.InvoiceNo, $"Purchase invoice - {p.Supplier}", p.Amount))
            .ToList();

        // Cash payments to suppliers, matched by the same window and terminal rules as receipts.
        var supplierPayments = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.PaymentMode == PaymentMode.Cash
                        && p.PaymentDate >= shift.OpenedAt && p.PaymentDate <= windowEnd
                        && (p.TerminalId == terminalId || p.TerminalId == null))
            .Select(p => new
            {
                p.PaymentDate,
                p.ReceiptNo,
                Supplier = p.Supplier != null ? p.Supplier.Name : "",
                p.Amount,
            })
            .ToListAsync(ct);
        map["SupplierPayments"] = supplierPayments
            .Select(p => new ShiftDoc(p.PaymentDate, p.ReceiptNo, $"Payment made - {p.Supplier}", p.Amount))
            .ToList();

        // Cash spent through the expense register during the window
        var expenses = await _db.Expenses.AsNoTracking()
            .Where(e => e.PaymentMode == PaymentMode.Cash
                        && e.ExpenseDate >= shift.OpenedAt && e.ExpenseDate <= windowEnd
                        && (e.TerminalId == terminalId || e.TerminalId == null))
            .Select(e => new
            {
                e.Id,
                e.ExpenseDate,
                e.ExpenseType,
                e.PaidTo,
                e.Description,
                e.Amount,
            })
            .ToListAsync(ct);
        // The reference is built from the row id because the query selects no document number.
        // Blank parts are left out of the description. For example, ExpenseType "Rent", an empty
        // PaidTo and Description "Shop" give "Rent - Shop".
        map["Expenses"] = expenses
            .Select(e => new ShiftDoc(
                e.ExpenseDate,
                $"EXP-{e.Id}",
                string.Join(" - ", new[] { e.ExpenseType, e.PaidTo, e.Description }
                    .Where(x => !string.IsNullOrWhiteSpace(x))),
                e.Amount))
            .ToList();

        // Salary paid in cash from this till during the window
        var salaries = await _db.SalaryPayments.AsNoTracking()
            .Where(s => s.Status == SalaryPaymentStatus.Paid
                        && s.PaymentMode == "Cash"
                        && s.PaidDate != null
                        && s.PaidDate >= shift.OpenedAt && s.PaidDate <= windowEnd
                        && (s.TerminalId == terminalId || s.TerminalId == null))
            .Select(s => new
            {
                s.Id,
                s.PaidDate,
                s.PeriodYear,
                s.PeriodMonth,
                Employee = s.Employee != null ? s.Employee.FullName : "",
                s.NetSalary,
            })
            .ToListAsync(ct);
        // The query keeps only rows with a PaidDate, so reading Value here does not meet null. The
        // month is padded to two digits, so month 3 gives SAL-{year}-03-{id}. The amount recorded
        // is NetSalary.
        map["Salaries"] = salaries
            .Select(s => new ShiftDoc(
                s.PaidDate!.Value,
                $"SAL-{s.PeriodYear}-{s.PeriodMonth:D2}-{s.Id}",
                $"Salary - {s.Employee}",
                s.NetSalary))
            .ToList();

        // Cash removed from the drawer as safe drops or bank deposits during this shift
        var cashMovements = await _db.ShiftCashMovements.AsNoTracking()
            .Where(m => m.ShiftSessionId == shift.Id)
            .Select(m => new { m.Id, m.MovedAt, m.Kind, m.SlipNo, m.Notes, m.Amount })
            .ToListAsync(ct);
        // Drops are tied to the shift by id, so no date window applies. Any kind other than
        // BankDeposit is labelled "Safe drop". A blank SlipNo or Notes is left out of the
        // description.
        map["CashDrops"] = cashMovements
            .Select(m => new ShiftDoc(
                m.MovedAt,
                $"DROP-{m.Id}",
                string.Join(" - ", new[]
                {
                    m.Kind == ShiftCashMovementKind.BankDeposit ? "Bank deposit" : "Safe drop",
                    m.SlipNo,
                    m.Notes
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                m.Amount))
            .ToList();

        // This query covers all completed invoices of the shift, whatever their payment mode.
        // Unlike the cash queries above, it records NetTotal rather than the cash actually taken.
        var cardQuery = _db.SalesInvoices.AsNoTracking()
            .Where(s => s.ShiftSessionId == shift.Id
                        && s.Status == SalesInvoiceStatus.Completed);

        var cardSales = await cardQuery
            .Select(s => new
            {
                s.PaymentMode,
                s.InvoiceDate,
                s.InvoiceNo,
                Customer = s.Customer != null ? s.Customer.Name : "",
                s.NetTotal,
            })
            .ToListAsync(ct);
        // Keys are the enum member names, such as "Cash", "Credit" or "Split". A mode with no
        // invoices on the shift has no key at all rather than an empty list. Because of this, a
        // Cash invoice appears both here and under map["Sales"].
        var salesByMode = cardSales.GroupBy(s => s.PaymentMode.ToString())
            .ToDictionary(g => g.Key, g => g
                .Select(s => new ShiftDoc(s.InvoiceDate, s.InvoiceNo, $"Sales invoice - {s.Customer}", s.NetTotal))
                .ToList());

        // A missing or blank terminal or user name is skipped, but the shift number is always
        // present. For example, a shift with no user name gives "Front  |  #42".
        var subtitle = string.Join("  |  ", new[]
        {
            shift.Terminal?.Name,
            shift.User?.FullName,
            $"#{shift.Id}"
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // windowEnd is returned as well, so callers see the same cutoff the queries used for an
        // open shift.
        return new ShiftDocs(shift, subtitle, windowEnd, map, salesByMode);
    }
}
