/*
 * Builds read-only financial reports from the database: profit and loss, balance sheet,
 * receivables and payables aging, and customer and supplier statements. Account balances come from
 * the account's starting balance plus the net of its ledger rows up to a cutoff date. Revenue and
 * expense totals are summed directly from invoices and approved expenses. Each public method works
 * on its own and issues its queries one after another on the single injected context. Nothing here
 * writes to the database.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using static RetailPOS.Domain.Enums.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Financial statements + AR/AP aging + statement-of-account.
///
/// Implementation notes:
///   • Queries DbContext directly with AsNoTracking — these are read-only views.
///   • Suspended invoices are excluded.
/// </summary>
public class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// This is the only shared state. It is set once by the constructor and only read from then on.
    /// </summary>
    private readonly RetailPOSDbContext _db;

    public FinancialReportService(RetailPOSDbContext db) => _db = db;

    // ── Scalar helpers ───────────────────────────────────────────────────

    private async Task<decimal> SalesRevenueAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // Counts every invoice whose status is not Suspended and whose date falls between from and
        // to, with both ends included.
        return await _db.SalesInvoices.AsNoTracking()
            .Where(i => (int)i.Status != (int)Enums.InvoiceStatus.Suspended
                     && i.InvoiceDate >= from && i.InvoiceDate <= to)
            .SumAsync(i => i.TotalAmount, ct);
    }

    /// <summary>
    /// Only approved expenses count. Pending or rejected ones never reach the profit and loss
    /// figures.
    /// </summary>
    private async Task<decimal> BranchExpenseAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        return await _db.Expenses.AsNoTracking()
            .Where(e => e.ApprovalStatus == Enums.ExpenseApprovalStatus.Approved
                     && e.ExpenseDate >= from && e.ExpenseDate <= to)
            .SumAsync(e => e.Amount, ct);
    }

    /// <summary>
    /// Returns total debits minus total credits for one account. A null throughDate sums every row;
    /// otherwise rows dated on or before it are included. Each sum is cast to decimal? and
    /// coalesced, so an account with no rows gives 0 rather than failing. The same filtered query
    /// is run twice, once for each side.
    /// </summary>
    private async Task<decimal> CountLedgerNetAsync(int accountId, DateTime? throughDate, CancellationToken ct)
    {
        var q = _db.CountLedgers.AsNoTracking().Where(l => l.AccountId == accountId);
        if (throughDate.HasValue) q = q.Where(l => l.EntryDate <= throughDate.Value);
        var pos = await q.SumAsync(l => (decimal?)l.DebitAmount, ct) ?? 0m;
        var neg = await q.SumAsync(l => (decimal?)l.CreditAmount, ct) ?? 0m;
        return pos - neg;
    }

    // ── Profit & Loss ────────────────────────────────────────────────────

    public async Task<ProfitAndLossDto> GetProfitAndLossAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Cost of goods sold = net change in COGS account over the period.
        var cogsAcc = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == AccountCodes.COGS, ct);
        // Either account may be missing. In that case its figures stay 0 instead of throwing.
        var inventoryAcc = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == AccountCodes.Inventory, ct);

        // COGS is the movement over the period. It is the cumulative balance through toDate minus
        // the balance through the day before fromDate. StartingBalance appears on both sides and
        // cancels out. Example: starting 500, net 1200 before the period and 2000 through its end
        // gives 2500 - 1700 = 800.
        decimal cogs = 0;
        if (cogsAcc != null)
        {
            var beforeCogs = cogsAcc.StartingBalance + await CountLedgerNetAsync(cogsAcc.Id, fromDate.AddDays(-1), ct);
            var afterCogs  = cogsAcc.StartingBalance + await CountLedgerNetAsync(cogsAcc.Id, toDate, ct);
            cogs = afterCogs - beforeCogs;
        }

        // Opening and closing inventory balances.
        decimal openIn = 0, closeIn = 0;
        if (inventoryAcc != null)
        {
            // Opening inventory uses the same day-before cutoff as the COGS baseline. Closing
            // inventory is cut off at toDate. Both are reported as they are and play no part in
            // the profit figures below.
            openIn  = inventoryAcc.StartingBalance + await CountLedgerNetAsync(inventoryAcc.Id, fromDate.AddDays(-1), ct);
            closeIn = inventoryAcc.StartingBalance + await CountLedgerNetAsync(inventoryAcc.Id, toDate, ct);
        }

        var revenue = await SalesRevenueAsync(fromDate, toDate, ct);
        var gross = revenue - cogs;
        var expense = await BranchExpenseAsync(fromDate, toDate, ct);
        // Worked through: revenue 5000, COGS 800 and expenses 1200 give gross 4200 and net 3000.
        var net = gross - expense;

        return new ProfitAndLossDto(
            FromDate: fromDate,
            ToDate: toDate,
            Revenue: revenue,
            CostOfGoodsSold: cogs,
            GrossProfit: gross,
            TotalExpense: expense,
            NetProfit: net,
            OpeningInventory: openIn,
            ClosingInventory: closeIn
        );
    }

    // ── Balance Sheet ────────────────────────────────────────────────────

    public async Task<BalanceSheetDto> GetBalanceSheetAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // This local function captures asOfDate and ct. An account code that is not found
        // contributes 0, so a missing account leaves a line empty instead of failing the report.
        async Task<decimal> AccountBalance(string code)
        {
            var acc = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == code, ct);
            if (acc == null) return 0m;
            return acc.StartingBalance + await CountLedgerNetAsync(acc.Id, asOfDate, ct);
        }

        // Each call looks up one account and then sums its ledger. The nine balances are read one
        // at a time.
        var cash      = await AccountBalance(AccountCodes.Cash);
        var bank      = await AccountBalance(AccountCodes.Bank);
        var inventory = await AccountBalance(AccountCodes.Inventory);
        var nonInv    = await AccountBalance(AccountCodes.NonInventory);
        var ar        = await AccountBalance(AccountCodes.AccounsReceivable);
        var ap        = await AccountBalance(AccountCodes.AccounsPayable);
        var vat       = await AccountBalance(AccountCodes.VATPayable);
        var capital   = await AccountBalance(AccountCodes.Capital);
        // Drawings are added to equity with whatever sign the ledger net gives them. No sign flip
        // is applied here.
        var drawings  = await AccountBalance(AccountCodes.Drawings);

        // Retained earnings = cumulative net profit since inception, through asOfDate.
        var lifetimeRevenue = await _db.SalesInvoices.AsNoTracking()
            .Where(i => (int)i.Status != (int)Enums.InvoiceStatus.Suspended
                     && i.InvoiceDate <= asOfDate)
            .SumAsync(i => (decimal?)i.TotalAmount, ct) ?? 0m;
        // Unlike BranchExpenseAsync, these lifetime sums are nullable and coalesced, so an empty
        // history yields 0.
        var lifetimeExpense = await _db.Expenses.AsNoTracking()
            .Where(e => (int)e.ApprovalStatus == (int)Enums.ExpenseApprovalStatus.Approved
                     && e.ExpenseDate <= asOfDate)
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;

        // Lifetime COGS from the COGS account balance.
        var lifetimeCogsAcc = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == AccountCodes.COGS, ct);
        // Lifetime COGS is cut off at asOfDate, like the other balances.
        var lifetimeCogs = lifetimeCogsAcc == null ? 0 : lifetimeCogsAcc.StartingBalance + await CountLedgerNetAsync(lifetimeCogsAcc.Id, asOfDate, ct);

        // Example: lifetime revenue 20000, lifetime COGS 9000 and lifetime expenses 4000 give
        // retained earnings of 7000.
        var retained = lifetimeRevenue - lifetimeCogs - lifetimeExpense;

        // Each total is a plain sum of the balances fetched above.
        var totalAssets = cash + bank + inventory + nonInv + ar;
        var totalLiab   = ap + vat;
        var totalEquity = capital + drawings + retained;

        return new BalanceSheetDto(
            AsOfDate: asOfDate,
            Cash: cash,
            Bank: bank,
            Inventory: inventory,
            NonInventory: nonInv,
            AccountsReceivable: ar,
            TotalAssets: totalAssets,
            AccountsPayable: ap,
            VATPayable: vat,
            TotalLiabilities: totalLiab,
            Capital: capital,
            Drawings: drawings,
            RetainedEarnings: retained,
            TotalEquity: totalEquity
        );
    }

    // ── AR aging ─────────────────────────────────────────────────────────

    public async Task<AgingReportDto> GetAccountsReceivableAgingAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // Only active customers are aged, so an inactive customer's debt never appears in the
        // report.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive)
            .ToListAsync(ct);

        // Collects one row per customer who still owes more than one cent after credits are
        // applied.
        var lines = new List<AgingLineDto>();

        foreach (var c in customers)
        {
            // Pull all sales (any non-suspended status) up to asOfDate for this customer.
            var sales = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.CustomerId == c.Id
                         && i.InvoiceDate <= asOfDate
                         && (int)i.Status != (int)Enums.InvoiceStatus.Suspended)
                .OrderBy(i => i.InvoiceDate)
                .Select(i => new { i.InvoiceDate, Outstanding = i.TotalAmount - i.PaidAmount })
                .ToListAsync(ct);

            // Pull all customer payments up to asOfDate — these reduce the oldest outstanding first (FIFO settle).
            var paid = await _db.CustomerPayments.AsNoTracking()
                .Where(p => p.CustomerId == c.Id && p.PaymentDate <= asOfDate)
                .SumAsync(p => p.Amount, ct);

            // Only approved returns refunded as store credit reduce the debt. Other refund modes
            // do not count.
            var refunds = await _db.SalesReturns.AsNoTracking()
                .Where(r => r.CustomerId == c.Id
                         && r.ReturnDate <= asOfDate
                         && (int)r.RefundMode == (int)Enums.ReturnRefundMode.Credit
                         && (int)r.ApprovalStatus == (int)Enums.ReturnApprovalStatus.Approved)
                .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0;

            // The pool of credits to apply is payments plus approved credit-mode returns.
            var totalCredit = paid + refunds;
            // These are the four age buckets: 0–30 days, 31–60, 61–90 and over 90.
            decimal a0 = 0, a30 = 0, a60 = 0, a90 = 0;

            // The customer's opening balance is the oldest debt: settle it first, age what is left as 90+.
            var opening = c.OpeningBalance;
            // A zero or negative opening balance is skipped entirely. It neither adds to the
            // credit pool nor adds to any bucket.
            if (opening > 0)
            {
                if (totalCredit > 0)
                {
                    var applied = Math.Min(totalCredit, opening);
                    opening -= applied;
                    totalCredit -= applied;
                }

                // A remainder of one cent or less is treated as settled.
                if (opening > 0.01m) a90 += opening;
            }

            // Apply credits to the OLDEST sales first.
            foreach (var s in sales)
            {
                // The starting figure is the invoice total less the amount already recorded as
                // paid on it. The pooled credits are then taken off this.
                var op = s.Outstanding;
                if (totalCredit > 0)
                {
                    // If an invoice is overpaid, op is negative, so applied equals op. That sets
                    // op to zero and adds the excess back to the pool for later invoices.
                    var applied = Math.Min(totalCredit, op);
                    op -= applied;
                    totalCredit -= applied;
                }

                // Invoices left at or below one cent are dropped before aging, matching the
                // opening-balance threshold.
                if (op <= 0.01m) continue;

                // Age is counted in whole calendar days between the dates, ignoring time of day.
                // The date filter keeps it at 0 or more. Example: an invoice from 45 days earlier
                // with 50 left lands in the 31–60 bucket.
                var days = (asOfDate.Date - s.InvoiceDate.Date).Days;
                if (days <= 30)      a0  += op;
                else if (days <= 60) a30 += op;
                else if (days <= 90) a60 += op;
                else                 a90 += op;
            }

            // Example: opening 100, credits 250, invoices 45 days (200) and 10 days (100) old. The
            // opening balance uses 100, the older invoice keeps 50 in the 31–60 bucket, the newer
            // keeps 100 current, and the total is 150.
            var total = a0 + a30 + a60 + a90;
            if (total > 0.01m)
                lines.Add(new AgingLineDto(c.Id, c.Name, a0, a30, a60, a90, total));
        }

        // Rows are sorted largest debt first. The grand total is the sum of those rows.
        return new AgingReportDto(
            AsOfDate: asOfDate,
            Lines: lines.OrderByDescending(l => l.Total).ToList(),
            GrandTotal: lines.Sum(l => l.Total)
        );
    }

    // ── AP aging (mirror) ────────────────────────────────────────────────

    public async Task<AgingReportDto> GetAccountsPayableAgingAsync(DateTime asOfDate, CancellationToken ct = default)
    {
        // This mirrors the receivables aging, with suppliers and purchase invoices in place of
        // customers and sales.
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => s.IsActive)
            .ToListAsync(ct);

        var lines = new List<AgingLineDto>();

        foreach (var s in suppliers)
        {
            // Purchases are ordered oldest first so the pooled payments settle the oldest debt
            // first.
            var purchases = await _db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.SupplierId == s.Id
                         && i.InvoiceDate <= asOfDate
                         && (int)i.Status != 3)
                .OrderBy(i => i.InvoiceDate)
                .Select(i => new { i.InvoiceDate, Outstanding = i.TotalAmount - i.PaidAmount })
                .ToListAsync(ct);

            // The payment sum is nullable and coalesced, so a supplier with no payments gets a
            // zero credit.
            var paid = await _db.SupplierPayments.AsNoTracking()
                .Where(p => p.SupplierId == s.Id && p.PaymentDate <= asOfDate)
                .SumAsync(p => (decimal?)p.Amount, ct) ?? 0;

            // Returns count toward the credit pool only when they match the refund mode and
            // approval values tested here and are dated by asOfDate.
            var refunds = await _db.PurchaseReturns.AsNoTracking()
                .Where(r => r.SupplierId == s.Id
                         && (int)r.RefundMode == 0
                         && (int)r.ApprovalStatus == 1
                         && r.ReturnDate <= asOfDate)
                .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0;

            // The pool is consumed first by the opening balance and then by the purchases in date
            // order.
            var totalCredit = paid + refunds;
            decimal a0 = 0, a30 = 0, a60 = 0, a90 = 0;

            // The supplier's opening balance is the oldest debt: settle it first, age what is left as 90+.
            var opening = s.OpeningBalance;
            // As with customers, only a positive opening balance is settled and aged, and it
            // always goes into the over-90 bucket.
            if (opening > 0)
            {
                if (totalCredit > 0)
                {
                    // At most the pool or the debt is applied, whichever is smaller, so the pool
                    // never drops below zero here.
                    var applied = Math.Min(totalCredit, opening);
                    opening -= applied;
                    totalCredit -= applied;
                }

                // Anything above one cent that stays unsettled counts as the oldest debt.
                if (opening > 0.01m) a90 += opening;
            }

            // Credits are applied invoice by invoice until the pool runs out. Later invoices keep
            // their full outstanding amount.
            foreach (var p in purchases)
            {
                var op = p.Outstanding;
                if (totalCredit > 0)
                {
                    // The negative-outstanding behaviour is the same as in the receivables loop:
                    // overpayment moves back into the pool.
                    var applied = Math.Min(totalCredit, op);
                    op -= applied;
                    totalCredit -= applied;
                }

                // Fully settled purchases are skipped and never placed in a bucket.
                if (op <= 0.01m) continue;

                // The bucket limits are the same 30, 60 and 90 days used for receivables.
                var days = (asOfDate.Date - p.InvoiceDate.Date).Days;
                if (days <= 30)      a0  += op;
                else if (days <= 60) a30 += op;
                else if (days <= 90) a60 += op;
                else                 a90 += op;
            }

            // Suppliers who are owed one cent or less are left out of the report.
            var total = a0 + a30 + a60 + a90;
            if (total > 0.01m)
                lines.Add(new AgingLineDto(s.Id, s.Name, a0, a30, a60, a90, total));
        }

        // The result has the same shape and sort order as the receivables report.
        return new AgingReportDto(
            AsOfDate: asOfDate,
            Lines: lines.OrderByDescending(l => l.Total).ToList(),
            GrandTotal: lines.Sum(l => l.Total)
        );
    }

    // ── Statement of Account (customer) ──────────────────────────────────

    public async Task<CustomerStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The method throws KeyNotFoundException for an unknown id instead of returning an empty
        // statement. Inactive customers are still found.
        var c = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => ((BaseEntity)x).Id == customerId, ct)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // Statement rows are filled with the running balance only after they are sorted.
        var entries = new List<CustomerStatementEntryDto>();

        // Opening balance = net of all transactions strictly BEFORE fromDate.
        var openSales    = await _db.SalesInvoices.AsNoTracking().Where(i => i.CustomerId == customerId && i.InvoiceDate < fromDate && (int)i.Status != 3).SumAsync(i => (decimal?)i.TotalAmount, ct) ?? 0;
        // The strict less-than comparison here, together with the >= fromDate filter below, means
        // no transaction is counted both in the opening balance and in the period.
        var openPaid     = await _db.CustomerPayments.AsNoTracking().Where(p => p.CustomerId == customerId && p.PaymentDate < fromDate).SumAsync(p => (decimal?)p.Amount, ct) ?? 0;
        // Pre-period payments and approved credit returns reduce what the customer owes at the
        // start of the period.
        var openRefunds  = await _db.SalesReturns.AsNoTracking().Where(r => r.CustomerId == customerId && r.ReturnDate < fromDate && (int)r.RefundMode == 0 /*Credit*/ && (int)r.ApprovalStatus == 1 /*Approved*/).SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0;
        // Example: recorded opening 100, earlier sales 900, earlier payments 600 and earlier
        // credits 50 give an opening balance of 350.
        var opening = c.OpeningBalance + openSales - openPaid - openRefunds;

        // Periodic transactions.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.InvoiceDate >= fromDate && i.InvoiceDate <= toDate && (int)i.Status != 3)
            .Select(i => new { i.InvoiceDate, i.InvoiceNumber, i.TotalAmount, i.PaidAmount })
            .ToListAsync(ct);
        // Period payments fall between fromDate and toDate, with both ends included, matching the
        // sales filter.
        var pays = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId && p.PaymentDate >= fromDate && p.PaymentDate <= toDate)
            .Select(p => new { p.PaymentDate, p.ReferenceNumber, p.Amount, p.Method })
            .ToListAsync(ct);
        // These are the same return filters as the opening-balance query, limited to the period.
        var refunds = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.ReturnDate >= fromDate && r.ReturnDate <= toDate && (int)r.RefundMode == 0 && (int)r.ApprovalStatus == 1)
            .Select(r => new { r.ReturnDate, r.ReturnNumber, r.RefundAmount })
            .ToListAsync(ct);

        // Sales are debits and raise the balance. Every row created here has an Allowance of 0.
        foreach (var s in sales)    entries.Add(new CustomerStatementEntryDto(s.InvoiceDate, s.InvoiceNumber, "Sale Invoice", s.TotalAmount, 0m, 0m));
        // The payment method is written into the transaction type text. The amount is a credit.
        foreach (var p in pays)     entries.Add(new CustomerStatementEntryDto(p.PaymentDate, p.ReferenceNumber, $"Payment ({p.Method})", 0m, p.Amount, 0m));
        // Approved credit returns show as credit notes and lower the balance like payments do.
        foreach (var r in refunds)  entries.Add(new CustomerStatementEntryDto(r.ReturnDate, r.ReturnNumber, "Credit Note", 0m, r.RefundAmount, 0m));

        // OrderBy is a stable sort. Rows on the same date keep their insertion order: sales, then
        // payments, then credit notes.
        entries = entries.OrderBy(e => e.Date).ToList();

        // Running balance.
        var running = opening;
        // Each row is rebuilt with the balance after it is applied. The list is replaced in place,
        // so its order and count stay the same.
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Example: opening 350, a 200 sale gives 550, then a 300 payment gives 250.
            running += e.Debit - (e.Credit + e.Allowance);
            entries[i] = new CustomerStatementEntryDto(e.Date, e.Reference, e.TransactionType, e.Debit, e.Credit, e.Allowance, running);
        }

        // With no period rows the closing balance equals the opening balance.
        var closing = running;

        // The entries list is already sorted and carries a running balance on every row.
        return new CustomerStatementDto(
            CustomerId: customerId,
            CustomerName: c.Name,
            FromDate: fromDate,
            ToDate: toDate,
            OpeningBalance: opening,
            ClosingBalance: closing,
            Entries: entries
        );
    }

    // ── Statement of Account (supplier) ──────────────────────────────────

    public async Task<SupplierStatementDto> GetSupplierStatementAsync(int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The lookup is by id only and throws KeyNotFoundException when the supplier is absent.
        var s = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => ((BaseEntity)x).Id == supplierId, ct)
            ?? throw new KeyNotFoundException($"Supplier {supplierId} not found.");

        // Supplier rows follow the customer layout. Debits raise the amount owed to the supplier.
        var entries = new List<SupplierStatementEntryDto>();

        // Each opening query is strictly before fromDate, so it never overlaps the period queries
        // that follow.
        var openPurchases  = await _db.PurchaseInvoices.AsNoTracking().Where(i => i.SupplierId == supplierId && i.InvoiceDate < fromDate && (int)i.Status != 3).SumAsync(i => (decimal?)i.TotalAmount, ct) ?? 0;
        var openPaid       = await _db.SupplierPayments.AsNoTracking().Where(p => p.SupplierId == supplierId && p.PaymentDate < fromDate).SumAsync(p => (decimal?)p.Amount, ct) ?? 0;
        var openRefunds    = await _db.PurchaseReturns.AsNoTracking().Where(r => r.SupplierId == supplierId && r.ReturnDate < fromDate && (int)r.RefundMode == 0 && (int)r.ApprovalStatus == 1).SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0;
        // Example: recorded opening 0, earlier purchases 1000, earlier payments 700 and no returns
        // give an opening balance of 300.
        var opening = s.OpeningBalance + openPurchases - openPaid - openRefunds;

        // Only the fields used to build the rows are selected.
        var purchases = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == supplierId && i.InvoiceDate >= fromDate && i.InvoiceDate <= toDate && (int)i.Status != 3)
            .Select(i => new { i.InvoiceDate, i.InvoiceNumber, i.TotalAmount })
            .ToListAsync(ct);
        // Period payments cover fromDate through toDate, both ends included.
        var pays = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && p.PaymentDate >= fromDate && p.PaymentDate <= toDate)
            .Select(p => new { p.PaymentDate, p.ReferenceNumber, p.Amount, p.Method })
            .ToListAsync(ct);
        // These returns use the same filter as the pre-period return sum.
        var refunds = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId && r.ReturnDate >= fromDate && r.ReturnDate <= toDate && (int)r.RefundMode == 0 && (int)r.ApprovalStatus == 1)
            .Select(r => new { r.ReturnDate, r.ReturnNumber, r.RefundAmount })
            .ToListAsync(ct);

        // Purchases are debits. Payments and debit notes below are credits.
        foreach (var p in purchases) entries.Add(new SupplierStatementEntryDto(p.InvoiceDate, p.InvoiceNumber, "Purchase Invoice", p.TotalAmount, 0m, 0m));
        // The payment method is shown in the transaction type label.
        foreach (var p in pays)      entries.Add(new SupplierStatementEntryDto(p.PaymentDate, p.ReferenceNumber, $"Payment ({p.Method})", 0m, p.Amount, 0m));
        // Returns are labelled debit notes, yet they sit in the credit column and lower the
        // balance.
        foreach (var r in refunds)   entries.Add(new SupplierStatementEntryDto(r.ReturnDate, r.ReturnNumber, "Debit Note", 0m, r.RefundAmount, 0m));

        // The stable sort puts purchases before payments and debit notes when they share a date.
        entries = entries.OrderBy(e => e.Date).ToList();

        // The running balance starts from the computed opening balance, not the stored one.
        var running = opening;
        // Each row is replaced with a copy that carries the running balance.
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Debit minus credit and allowance, as in the customer statement.
            running += e.Debit - (e.Credit + e.Allowance);
            // The new record keeps every field of the old row and adds only the balance.
            entries[i] = new SupplierStatementEntryDto(e.Date, e.Reference, e.TransactionType, e.Debit, e.Credit, e.Allowance, running);
        }

        // The closing balance is the last running value.
        var closing = running;

        // The statement returns the supplier's name together with the totals and the entries.
        return new SupplierStatementDto(
            SupplierId: supplierId,
            SupplierName: s.Name,
            FromDate: fromDate,
            ToDate: toDate,
            OpeningBalance: opening,
            ClosingBalance: closing,
            Entries: entries
        );
    }
}
