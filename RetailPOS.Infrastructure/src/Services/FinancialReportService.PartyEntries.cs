/*
 * Builds one page of a customer or supplier account statement as of the end of a given day. It
 * reads the party's opening balance and its qualifying invoices, payments and credited returns
 * from `_db`, which the rest of this partial class provides. All of these become debit/credit rows
 * in one list. The rows are sorted with the opening row first and paged with skip and take. The
 * running balance of each page row starts from the sum of every row before the page. The result
 * also carries the full row count, so callers can page through the statement.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services
{
    public partial class FinancialReportService : IFinancialReportService
    {
        /// <summary>
        /// `key` is echoed back untouched. `skip` and `take` index into the whole sorted row list,
        /// not into any one kind of document.
        /// </summary>
        public async Task<StatementEntriesPageDto?> GetStatementEntriesPageAsync(string key, int partyId, bool customer,
            DateTime asOf, int skip, int take, CancellationToken ct = default)
        {
            // A sale raises what the customer owes, a purchase raises what the store owes; the opening balance and running
            // total follow the same sign convention for each side.
            var end = asOf.Date.AddDays(1);

            // Each row puts its amount in one column and 0 in the other. Only the balance step at
            // the end decides which column adds and which subtracts.
            var rows = new List<(DateTime Date, string Reference, string Notes, decimal Debit, decimal Credit)>();

            switch (customer)
            {
                case true:
                {
                    var party = await _db.Customers.AsNoTracking().Where(c => c.Id == partyId)
                        .Select(c => new { c.OpeningBalance, c.CreatedAt }).FirstOrDefaultAsync(ct);
                    // An unknown party yields an empty page with a total of 0, not null.
                    if (party == null) return new StatementEntriesPageDto(key, 0, skip, []);
                    // A customer opening of 150 becomes Debit 150, and -150 becomes Credit 150.
                    // The supplier branch mirrors this, so a positive supplier opening lands in
                    // Credit.
                    if (party.OpeningBalance != 0)
                        rows.Add((party.CreatedAt.Date, "OPENING", "Opening balance",
                            party.OpeningBalance > 0 ? party.OpeningBalance : 0,
                            party.OpeningBalance < 0 ? -party.OpeningBalance : 0));

                    // `end` is midnight after `asOf`, so a 15:30 `asOf` still takes documents from
                    // the rest of that day. Only completed sales count.
                    var docs = await _db.SalesInvoices.AsNoTracking()
                        .Where(s => s.CustomerId == partyId && s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate < end)
                        .Select(s => new { s.InvoiceDate, s.InvoiceNo, s.NetTotal, s.AmountPaid, s.ChangeGiven })
                        .ToListAsync(ct);
                    foreach (var d in docs)
                    {
                        // For a 100 invoice paid with 120 and given 20 change, the counter row is
                        // 100 and nothing is left on account. If 40 is paid, 60 stays owed.
                        rows.Add((d.InvoiceDate, d.InvoiceNo, "Sales invoice", d.NetTotal, 0m));
                        var counter = d.AmountPaid - d.ChangeGiven; // portion settled at the till - the rest went on account
                        if (counter != 0) rows.Add((d.InvoiceDate, d.InvoiceNo, "Paid at the counter", 0m, counter));
                    }

                    var pays = await _db.CustomerPayments.AsNoTracking()
                        .Where(p => p.CustomerId == partyId && p.PaymentDate < end)
                        .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount, p.Notes })
                        .ToListAsync(ct);
                    foreach (var p in pays)
                        rows.Add((p.PaymentDate, p.ReceiptNo,
                            string.IsNullOrWhiteSpace(p.Notes) ? "Payment received" : $"Payment received - {p.Notes}",
                            0m, p.Amount));

                    // Only approved returns refunded as account credit appear; other refund modes
                    // never touch the balance.
                    var returns = await _db.SalesReturns.AsNoTracking()
                        .Where(r => r.CustomerId == partyId && r.RefundMode == RefundMode.CustomerAccountCredit
                            && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < end)
                        .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
                        .ToListAsync(ct);
                    foreach (var r in returns)
                        rows.Add((r.ReturnDate, r.ReturnNo, "Sales return credited to the account", 0m, r.RefundAmount));
                    break;
                }
                default:
                {
                    var party = await _db.Suppliers.AsNoTracking().Where(s => s.Id == partyId)
                        .Select(s => new { s.OpeningBalance, s.CreatedAt }).FirstOrDefaultAsync(ct);
                    if (party == null) return new StatementEntriesPageDto(key, 0, skip, []);
                    if (party.OpeningBalance != 0)
                        rows.Add((party.CreatedAt.Date, "OPENING", "Opening balance",
                            party.OpeningBalance < 0 ? -party.OpeningBalance : 0,
                            party.OpeningBalance > 0 ? party.OpeningBalance : 0));

                    // Purchases count unless voided, a looser filter than the Completed-only rule
                    // for sales.
                    var docs = await _db.PurchaseInvoices.AsNoTracking()
                        .Where(p => p.SupplierId == partyId && p.Status != PurchaseInvoiceStatus.Voided && p.InvoiceDate < end)
                        .Select(p => new { p.InvoiceDate, p.InvoiceNo, p.TotalAmount, p.PaidAmount })
                        .ToListAsync(ct);
                    foreach (var d in docs)
                    {
                        rows.Add((d.InvoiceDate, d.InvoiceNo, "Purchase invoice", 0m, d.TotalAmount));
                        // Money handed over at purchase lowers what the store owes, so it is a
                        // debit against the invoice's credit.
                        if (d.PaidAmount != 0) rows.Add((d.InvoiceDate, d.InvoiceNo, "Paid at purchase", d.PaidAmount, 0m));
                    }

                    var pays = await _db.SupplierPayments.AsNoTracking()
                        .Where(p => p.SupplierId == partyId && p.PaymentDate < end)
                        .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount, p.Notes })
                        .ToListAsync(ct);
                    foreach (var p in pays)
                        rows.Add((p.PaymentDate, p.ReceiptNo,
                            string.IsNullOrWhiteSpace(p.Notes) ? "Payment made" : $"Payment made - {p.Notes}",
                            p.Amount, 0m));

                    // Only approved returns settled by credit note reduce the supplier balance.
                    var returns = await _db.PurchaseReturns.AsNoTracking()
                        .Where(r => r.SupplierId == partyId && r.RefundMode == PurchaseRefundMode.CreditNote
                            && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < end)
                        .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
                        .ToListAsync(ct);
                    foreach (var r in returns)
                        rows.Add((r.ReturnDate, r.ReturnNo, "Purchase return credit note", r.RefundAmount, 0m));
                    break;
                }
            }

            // The opening row is redated to the earliest document date. If there are no documents,
            // it keeps the party's creation date.
            var firstDocument = rows.Where(r => r.Reference != "OPENING").Select(r => (DateTime?)r.Date).Min();
            rows = rows.Select(r => r.Reference != "OPENING" ? r : r with { Date = firstDocument ?? r.Date }).ToList();
            // The ordinal reference tiebreak fixes the order of same-date rows, so consecutive
            // pages neither repeat nor skip rows.
            var ordered = rows.OrderBy(r => r.Reference == "OPENING" ? 0 : 1).ThenBy(r => r.Date)
                .ThenBy(r => r.Reference, StringComparer.Ordinal).ToList();

            // The running total has to climb row by row, so everything before the page is carried before the
            // page itself is built.
            var running = ordered.Take(skip).Sum(r => customer ? r.Debit - r.Credit : r.Credit - r.Debit);
            var entries = new List<StatementEntryDto>();
            foreach (var r in ordered.Skip(skip).Take(take))
            {
                // A supplier invoice of 500 followed by a 200 payment made gives running values of
                // 500, then 300.
                running += customer ? r.Debit - r.Credit : r.Credit - r.Debit;
                entries.Add(new StatementEntryDto(r.Date, r.Reference, r.Notes, r.Debit, r.Credit, running));
            }

            // The count is that of all rows, not just this page, for the caller's paging.
            return new StatementEntriesPageDto(key, ordered.Count, skip, entries);
        }
    }
}
