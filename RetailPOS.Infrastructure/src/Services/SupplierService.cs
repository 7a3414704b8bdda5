/*
 * Keeps supplier records, their payments and their running payable balance in the database, and
 * posts the matching accounting journal entries. Balances are computed on demand from opening
 * balance, non-cancelled purchase invoices, supplier payments and approved credit-note purchase
 * returns; no stored balance field is read. Create, update and payment methods first save the row,
 * then post the journal against account 2000, and the payment methods do this inside a database
 * transaction. Receipt and supplier codes come from the numbering service when its format is
 * enabled, otherwise from the next free code found by scanning existing rows.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class SupplierService : ISupplierService
{
    /// <summary>
    /// The context is shared by every method, so the change tracker carries state across calls; the
    /// payment edit paths clear it on failure for that reason.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly INumberingService  _numberingService;

    public SupplierService(RetailPosDbContext db, INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    // Also returns each supplier's group and last non-cancelled purchase
    // (amount and date), shown next to the outstanding balance in the list.
    public async Task<IReadOnlyList<SupplierListItemDto>> SearchAsync(string? searchText, CancellationToken ct = default)
    {
        // The same filtered query is reused below for the group and last-purchase lookup, so both
        // result sets cover exactly the same suppliers.
        var q = _db.Suppliers.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed text is wrapped in % on both sides, so it matches anywhere inside name,
            // code or phone; a null phone is excluded instead of being passed to LIKE.
            var pattern = $"%{searchText.Trim()}%";
            q = q.Where(s =>
                EF.Functions.Like(s.Name, pattern) ||
                EF.Functions.Like(s.Code, pattern) ||
                (s.Phone != null && EF.Functions.Like(s.Phone, pattern)));
        }

        var suppliers = await q.OrderBy(s => s.Name).ToListAsync(ct);
        // The balance dictionary is keyed by every listed supplier's Id, so the balances[s.Id]
        // lookup below always finds an entry.
        var balances = await GetBalancesAsync(suppliers, ct);

        // LastAmount and LastDate use the same ordering (newest invoice date, ties broken by
        // highest Id), so both come from the same invoice; a supplier with no qualifying invoice
        // gets null for both.
        var lastPurchase = await q
            .Select(s => new
            {
                s.Id,
                Group = s.SupplierGroup != null ? s.SupplierGroup.Name : null,
                LastAmount = _db.PurchaseInvoices
                    .Where(p => p.SupplierId == s.Id && p.Status != PurchaseInvoiceStatus.Cancelled)
                    .OrderByDescending(p => p.InvoiceDate).ThenByDescending(p => p.Id)
                    .Select(p => (decimal?)p.TotalAmount).FirstOrDefault(),
                LastDate = _db.PurchaseInvoices
                    .Where(p => p.SupplierId == s.Id && p.Status != PurchaseInvoiceStatus.Cancelled)
                    .OrderByDescending(p => p.InvoiceDate).ThenByDescending(p => p.Id)
                    .Select(p => (DateTime?)p.InvoiceDate).FirstOrDefault()
            })
            .ToDictionaryAsync(x => x.Id, ct);

        return suppliers
            .Select(s =>
            {
                // If a supplier is missing from the dictionary, lp stays null and group, amount
                // and date all pass through as null.
                lastPurchase.TryGetValue(s.Id, out var lp);
                return new SupplierListItemDto(s.Id, s.Code, s.Name, s.Phone, s.Type.ToString(), s.CreditLimit,
                    balances[s.Id], s.IsActive, s.City,
                    Group: lp?.Group, LastAmount: lp?.LastAmount, LastDate: lp?.LastDate);
            })
            .ToList();
    }

    // Same balance formula as GetCurrentBalanceAsync below
    // (opening + purchases − paid at time of purchase − paid afterwards −
    // approved credit-adjustment purchase returns), computed for a whole
    // list of suppliers in batched queries. Any change to that formula must
    // be mirrored here, and vice versa.
    internal async Task<Dictionary<int, decimal>> GetBalancesAsync(
        IReadOnlyCollection<Supplier> suppliers, CancellationToken ct)
    {
        // Each supplier starts at its opening balance; suppliers with no purchases, payments or
        // returns keep exactly that value.
        var balances = suppliers.ToDictionary(s => s.Id, s => s.OpeningBalance);
        // An empty list returns an empty dictionary without running any query.
        if (suppliers.Count == 0) return balances;

        // Up to 500 suppliers, the Id list is sent as an IN filter; above that, no filter is
        // applied and every supplier's totals are summed, then ContainsKey discards those not in
        // the list.
        var ids = suppliers.Count <= 500 ? suppliers.Select(s => s.Id).ToList() : null;

        var purchases = _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.Status != PurchaseInvoiceStatus.Cancelled);
        if (ids != null) purchases = purchases.Where(p => ids.Contains(p.SupplierId));
        // Example for one supplier: opening 1000, invoices totalling 5000 with 2000 paid at
        // purchase, later payments 1500, approved credit-note returns 300 gives 1000 + 5000 − 2000
        // − 1500 − 300 = 2200.
        var purchaseSums = await purchases
            .GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.TotalAmount), Paid = g.Sum(x => x.PaidAmount) })
            .ToListAsync(ct);
        foreach (var p in purchaseSums)
            if (balances.ContainsKey(p.SupplierId)) balances[p.SupplierId] += p.Total - p.Paid;

        var payments = _db.SupplierPayments.AsNoTracking().AsQueryable();
        if (ids != null) payments = payments.Where(p => ids.Contains(p.SupplierId));
        var paySums = await payments
            .GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        foreach (var p in paySums)
            if (balances.ContainsKey(p.SupplierId)) balances[p.SupplierId] -= p.Total;

        var returns = _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.RefundMode == PurchaseRefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved);
        if (ids != null) returns = returns.Where(r => ids.Contains(r.SupplierId));
        var returnSums = await returns
            .GroupBy(r => r.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(r => r.RefundAmount) })
            .ToListAsync(ct);
        foreach (var r in returnSums)
            if (balances.ContainsKey(r.SupplierId)) balances[r.SupplierId] -= r.Total;

        return balances;
    }

    public async Task<SupplierDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s is null) return null;

        // The balance is computed from scratch here and is not read from the supplier row.
        var balance = await GetCurrentBalanceAsync(id, ct);

        return new SupplierDetailDto(s.Id, s.Code, s.Name, s.Type.ToString(), s.SupplierGroupId, s.Phone, s.Email,
            s.Address, s.City, s.NtnNumber, s.CreditLimit, s.OpeningBalance, s.PaymentTermId, s.DiscountPct,
            s.TaxExempt, s.IsActive, balance);
    }

    // Uses the "Supplier" numbering format when it is enabled, otherwise the
    // form's code or the next free "S-" code. The DemoMode gate lives in
    // CreateAsync, outside this shared core.
    private async Task<int> CreateCoreAsync(UpsertSupplierDto dto, CancellationToken ct = default)
    {
        // The format lookup decides between the numbering service and the local fallback; a null
        // format counts as disabled.
        var format = await _numberingService.GetFormatAsync("Supplier", ct);
        string code;
        if (format is { IsEnabled: true })
        {
            code = await _numberingService.GenerateAndConsumeNextNumberAsync("Supplier", ct);
        }
        else
        {
            // IgnoreQueryFilters makes codes on rows hidden by global query filters count too, so
            // a code such a row already holds is not reissued.
            code = string.IsNullOrWhiteSpace(dto.Code)
                ? await AutoCodes.NextAsync(_db.Suppliers.IgnoreQueryFilters().Select(s => s.Code), "S-", 5, ct)
                : dto.Code;
        }

        var entity = new Supplier
        {
            Code = code,
            Name = dto.Name, Type = Enum.Parse<SupplierType>(dto.Type),
            SupplierGroupId = dto.SupplierGroupId, Phone = dto.Phone, Email = dto.Email,
            Address = dto.Address, City = dto.City, NtnNumber = dto.NtnNumber,
            CreditLimit = dto.CreditLimit, OpeningBalance = dto.OpeningBalance,
            PaymentTermId = dto.PaymentTermId, DiscountPct = dto.DiscountPct,
            TaxExempt = dto.TaxExempt, IsActive = dto.IsActive
        };
        _db.Suppliers.Add(entity);
        // The save must come first, because the database-generated entity.Id is part of the
        // opening-balance voucher key OB-S{Id}.
        await _db.SaveChangesAsync(ct);
        // The opening balance is posted against accounts payable (2000).
        await _db.PostOpeningBalanceChangeAsync($"OB-S{entity.Id}", "Opening balance - " + entity.Name,
            "OPEN-" + entity.Code, "2000", -entity.OpeningBalance, ct);
        return entity.Id;
    }

    public async Task<int> CreateAsync(UpsertSupplierDto dto, CancellationToken ct = default)
    {
        // The demo limit is checked before creation and recorded only after CreateCoreAsync
        // returns, so a failed create is not counted.
        DemoMode.Check("Suppliers", 1);
        var id = await CreateCoreAsync(dto, ct);
        DemoMode.Record("Suppliers", 1);
        return id;
    }

    public async Task UpdateAsync(int id, UpsertSupplierDto dto, CancellationToken ct = default)
    {
        var entity = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new KeyNotFoundException($"Supplier {id} not found.");

        // Only apply the form's Code when one is actually provided, so a blank
        // value here does not wipe out an existing code.
        if (!string.IsNullOrWhiteSpace(dto.Code)) entity.Code = dto.Code;
        entity.Name = dto.Name;
        entity.Type = Enum.Parse<SupplierType>(dto.Type);
        entity.SupplierGroupId = dto.SupplierGroupId;
        entity.Phone = dto.Phone;
        entity.Email = dto.Email;
        entity.Address = dto.Address;
        entity.City = dto.City;
        entity.NtnNumber = dto.NtnNumber;
        entity.CreditLimit = dto.CreditLimit;
        // The difference is taken before the field is overwritten; going from 1000 to 1200 gives
        // 200, which is then posted as −200.
        var openingChange = dto.OpeningBalance - entity.OpeningBalance;
        entity.OpeningBalance = dto.OpeningBalance;
        entity.PaymentTermId = dto.PaymentTermId;
        entity.DiscountPct = dto.DiscountPct;
        entity.TaxExempt = dto.TaxExempt;
        entity.IsActive = dto.IsActive;
        // The supplier row is saved before the journal posting, which runs as a separate step
        // after it.
        await _db.SaveChangesAsync(ct);

        // Only the change in opening balance is posted against accounts payable (2000).
        await _db.PostOpeningBalanceChangeAsync($"OB-S{entity.Id}", "Opening balance - " + entity.Name,
            "OPEN-" + entity.Code, "2000", -openingChange, ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // The row is loaded so a missing Id throws KeyNotFoundException instead of a silent no-op.
        var entity = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new KeyNotFoundException($"Supplier {id} not found.");
        _db.Suppliers.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    // Amount currently owed to the supplier: OpeningBalance + non-cancelled
    // purchases − amounts paid on those purchases − later supplier payments −
    // approved credit-adjustment purchase returns.
    public async Task<decimal> GetCurrentBalanceAsync(int supplierId, CancellationToken ct = default)
    {
        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId, ct);
        // An unknown supplier Id yields 0 instead of an exception, so callers cannot tell it from
        // a supplier with a zero balance by this value alone.
        if (supplier is null) return 0m;

        // Each sum casts to decimal? so an empty set returns null, which ?? turns into 0 instead
        // of failing.
        var purchasesTotal = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && p.Status != PurchaseInvoiceStatus.Cancelled)
            .SumAsync(p => (decimal?)p.TotalAmount, ct) ?? 0m;

        var paidAtPurchaseTotal = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && p.Status != PurchaseInvoiceStatus.Cancelled)
            .SumAsync(p => (decimal?)p.PaidAmount, ct) ?? 0m;

        var paidAfterPurchaseTotal = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var returnsValue = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId && r.RefundMode == PurchaseRefundMode.CreditNote
                && r.ApprovalStatus == ApprovalStatus.Approved)
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;

        return supplier.OpeningBalance + purchasesTotal - paidAtPurchaseTotal - paidAfterPurchaseTotal - returnsValue;
    }

    public async Task<IReadOnlyList<SupplierGroupDto>> GetGroupsAsync(CancellationToken ct = default)
        => await _db.SupplierGroups.AsNoTracking()
            .Select(g => new SupplierGroupDto(g.Id, g.Name)).ToListAsync(ct);

    public async Task<IReadOnlyList<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken ct = default)
        => await _db.PaymentTerms.AsNoTracking()
            .Select(t => new PaymentTermDto(t.Id, t.Name, t.Days)).ToListAsync(ct);

    public async Task<int> RecordPaymentAsync(int supplierId, decimal amount, string paymentMode,
        string? reference, DateTime paymentDate, string? slipNo = null, string? notes = null,
        int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default)
    {
        // Zero and negative amounts are rejected before any database access.
        if (amount <= 0) throw new InvalidOperationException("Payment amount must be greater than zero.");

        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId, ct)
            ?? throw new KeyNotFoundException($"Supplier {supplierId} not found.");

        // With await using, the transaction is disposed without commit if anything below throws,
        // so the payment row and its journal are rolled back together.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        string receiptNo;
        // When the SupplierPaymentVoucher format is enabled, its generated number is used and the
        // SPV fallback is skipped.
        if ((await _numberingService.GetFormatAsync("SupplierPaymentVoucher", ct)) is { IsEnabled: true })
        {
            receiptNo = await _numberingService.GenerateAndConsumeNextNumberAsync("SupplierPaymentVoucher", ct);
        }
        else
        {
            var paymentMonth = paymentDate.ToString("yyMM");
            // The highest number already used across all suppliers for the payment's month is
            // taken, so a month whose last receipt is SPV-yyMM-0007 gives the next one SPV-yyMM-0008.
            receiptNo = await PartyPaymentEdits.NextNumberAsync(
                _db.SupplierPayments.IgnoreQueryFilters().Select(p => p.ReceiptNo), $"SPV-{paymentMonth}-", ct);
        }

        var payment = new SupplierPayment
        {
            ReceiptNo = receiptNo,
            SupplierId = supplierId,
            Amount = amount,
            PaymentMode = Enum.Parse<PaymentMode>(paymentMode),
            Reference = reference,
            PaymentDate = paymentDate,
            SlipNo = slipNo,
            Notes = notes,
            TerminalId = terminalId,
            MoneyAccountId = paymentMode == "Cash" ? null : moneyAccountId
        };
        _db.SupplierPayments.Add(payment);
        // This first save gives the payment its Id and persists the receipt number before the
        // journal referencing it is built.
        await _db.SaveChangesAsync(ct);

        var payableAccount = await _db.GetSystemAccountAsync("2000", ct);
        // Cash passes a null account, and the third argument is true only for Bank or Cheque; the
        // string compares here are case-sensitive, as is the Enum.Parse above.
        var paymentMethodAccount = await _db.ResolveMoneyAccountAsync(
            DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode),
            paymentMode == "Cash" ? null : moneyAccountId,
            paymentMode == "Bank" || paymentMode == "Cheque",
            ct);

        // Debit and credit lines both carry the full amount, so the entry balances: payables 2000
        // is debited and the payment method account is credited.
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = "JV-" + receiptNo,
            VoucherType = VoucherType.Journal,
            EntryDate = paymentDate,
            Description = "Supplier payment made - " + supplier.Name,
            ReferenceNo = receiptNo,
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = payableAccount.Id, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = paymentMethodAccount.Id, DebitAmount = 0, CreditAmount = amount }
            }
        });
        await _db.SaveChangesAsync(ct);

        // The commit happens only after both saves succeed.
        await transaction.CommitAsync(ct);
        return payment.Id;
    }

    public async Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default)
    {
        var payment = await _db.SupplierPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct)
            ?? throw new KeyNotFoundException("Payment not found.");
        // Validation runs against the stored mode and amount before any period checks, and returns
        // the amount and mode actually written.
        var (amount, mode) = PartyPaymentEdits.Validate(payment.PaymentMode, payment.Amount, dto);
        await _db.EnsureCanChangeAsync("SupplierPayments", payment.PaymentDate, ct);
        await _db.EnsurePeriodOpenAsync(payment.PaymentDate, ct);
        // Both the original and the new payment dates must lie in open periods, so a payment
        // cannot be moved into or out of a closed period.
        await _db.EnsurePeriodOpenAsync(dto.PaymentDate, ct);
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            payment.Amount = amount;
            payment.PaymentMode = mode;
            payment.MoneyAccountId = mode != Domain.Enums.PaymentMode.Cash ? dto.MoneyAccountId : null;
            payment.PaymentDate = dto.PaymentDate;
            payment.Reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference.Trim();
            payment.SlipNo = string.IsNullOrWhiteSpace(dto.SlipNo) ? null : dto.SlipNo.Trim();
            payment.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();

            // Fresh journal lines are built from the new amount, mode and money account, after
            // MoneyAccountId has been set above.
            var lines = await PartyPaymentEdits.LinesAsync(_db, false, amount, mode, payment.MoneyAccountId, ct);
            var journal = await _db.FindJournalAsync("JV-" + payment.ReceiptNo, ct);
            // If the payment has no journal under JV-{ReceiptNo}, one is created; otherwise the
            // existing one is rewritten in place, keeping its description when present.
            if (journal is null)
                _db.JournalEntries.Add(new JournalEntry
                {
                    VoucherNo = "JV-" + payment.ReceiptNo, VoucherType = VoucherType.Journal,
                    EntryDate = payment.PaymentDate, Description = "Supplier payment made",
                    ReferenceNo = payment.ReceiptNo, Lines = lines
                });
            else _db.RewriteJournal(journal, payment.PaymentDate, journal.Description ?? "Supplier payment made", lines);
            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch { await transaction.RollbackAsync(); _db.ChangeTracker.Clear(); throw; }
    }

    public async Task DeletePaymentAsync(int paymentId, CancellationToken ct = default)
    {
        var payment = await _db.SupplierPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct)
            ?? throw new KeyNotFoundException("Payment not found.");
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Set-off payments are removed through PartyPaymentEdits.DeleteSetOffAsync;
            // any other payment needs an editable record in an open period.
            if (payment.PaymentMode == Domain.Enums.PaymentMode.SetOff)
                await PartyPaymentEdits.DeleteSetOffAsync(_db, payment.ReceiptNo, ct);
            else
            {
            await _db.EnsureCanChangeAsync("SupplierPayments", payment.PaymentDate, ct);
            await _db.EnsurePeriodOpenAsync(payment.PaymentDate, ct);
            _db.SupplierPayments.Remove(payment);
            // The journal is found by the same JV-{ReceiptNo} key used when the payment was
            // recorded.
            _db.RemoveJournal(await _db.FindJournalAsync("JV-" + payment.ReceiptNo, ct));
            }
            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch { await transaction.RollbackAsync(); _db.ChangeTracker.Clear(); throw; }
    }

    public async Task<IReadOnlyList<SupplierPaymentDto>> GetPaymentHistoryAsync(int supplierId, CancellationToken ct = default)
        => await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId)
            .OrderByDescending(p => p.PaymentDate)
            .Select(p => new SupplierPaymentDto(p.Id, p.ReceiptNo, p.Amount, p.PaymentMode.ToString(), p.Reference, p.PaymentDate, p.SlipNo, p.Notes, p.MoneyAccountId))
            .ToListAsync(ct);

    public async Task<SupplierLedgerDto?> GetLedgerAsync(int supplierId, CancellationToken ct = default)
    {
        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId, ct);
        if (supplier is null) return null;

        // Purchases, payments and returns use the same filters as the balance formula, so the
        // ledger covers the same documents that make up the balance.
        var purchases = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == supplierId && i.Status != PurchaseInvoiceStatus.Cancelled)
            .Select(i => new { i.InvoiceDate, i.InvoiceNo, i.TotalAmount, i.PaidAmount })
            .ToListAsync(ct);
        var payments = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId)
            .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount })
            .ToListAsync(ct);
        var returns = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId && r.RefundMode == PurchaseRefundMode.CreditNote && r.ApprovalStatus == ApprovalStatus.Approved)
            .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
            .ToListAsync(ct);

        var rows = new List<(DateTime Date, string Ref, string Type, decimal Debit, decimal Credit)>();
        foreach (var p in purchases)
            rows.Add((p.InvoiceDate, p.InvoiceNo, "Purchase Invoice", p.TotalAmount, p.PaidAmount));
        foreach (var p in payments)
            rows.Add((p.PaymentDate, p.ReceiptNo, "Payment", 0m, p.Amount));
        foreach (var r in returns)
            rows.Add((r.ReturnDate, r.ReturnNo, "Return (Credit Note)", 0m, r.RefundAmount));

        var running = supplier.OpeningBalance;
        var entries = new List<SupplierLedgerEntryDto>();
        // OrderBy is stable, so rows sharing a date stay in insertion order: purchases, then
        // payments, then returns.
        foreach (var row in rows.OrderBy(r => r.Date))
        {
            // Continuing the earlier example from opening 1000: invoice 5000 paid 2000 gives 4000,
            // payment 1500 gives 2500, return 300 gives 2200.
            running += row.Debit - row.Credit;
            entries.Add(new SupplierLedgerEntryDto(row.Date, row.Ref, row.Type, row.Debit, row.Credit, running));
        }

        // The closing balance is requeried through GetCurrentBalanceAsync instead of taken from
        // the last running value.
        var balance = await GetCurrentBalanceAsync(supplierId, ct);
        return new SupplierLedgerDto(supplier.Id, supplier.Name, supplier.OpeningBalance, balance, entries);
    }
}
