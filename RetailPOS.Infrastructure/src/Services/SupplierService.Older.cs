/*
 * Keeps supplier master records and what each supplier is owed, through an EF Core context, and
 * posts supplier payments to the journal. The balance is the opening balance plus non-cancelled
 * invoice totals, minus the amount paid on those invoices, minus separate supplier payments, minus
 * approved credit-note returns. GetCurrentBalanceAsync computes it for one supplier, and
 * GetBalancesAsync computes it for a whole list at once. Supplier codes and payment voucher
 * numbers come from the numbering service when its format is enabled; otherwise they are built
 * here. Read paths query without tracking, while update, delete and payment load tracked entities
 * before saving.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class SupplierService : ISupplierService
{
    private readonly RetailPosDbContext _db;
    private readonly INumberingService _numberingService;

    public SupplierService(
        RetailPosDbContext db,
        INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    /// <summary>
    /// Returns matching suppliers ordered by name, each with its outstanding balance; null, empty
    /// or whitespace search text lists every supplier the context's query filters allow.
    /// </summary>
    public async Task<IReadOnlyList<SupplierListItemDto>> SearchAsync(
        string? searchText, CancellationToken ct = default)
    {
        var query = _db.Suppliers.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed text is wrapped in SQL LIKE wildcards, so "  acme " becomes "%acme%" and
            // matches anywhere in name, code or phone; suppliers with no phone are matched only on
            // name or code.
            var pattern = $"%{searchText.Trim()}%";
            query = query.Where(s =>
                EF.Functions.Like(s.Name, pattern) ||
                EF.Functions.Like(s.Code, pattern) ||
                (s.Phone != null && EF.Functions.Like(s.Phone, pattern)));
        }
        var suppliers = await query.OrderBy(s => s.Name).ToListAsync(ct);
        // Balances are fetched in a single batch after the supplier list, instead of once per row.
        var balances = await GetBalancesAsync(suppliers, ct);

        var result = new List<SupplierListItemDto>(suppliers.Count);
        foreach (var s in suppliers)
        {
            result.Add(new SupplierListItemDto(
                s.Id, s.Code, s.Name, s.Phone,
                s.Type.ToString(), s.CreditLimit, balances[s.Id], s.IsActive));
        }
        return result;
    }

    // Bulk balance calculation - avoids per-supplier round trips
    // when listing many suppliers.
    //
    // We pull only the grouped sums we need, not the full rows.
    internal async Task<Dictionary<int, decimal>> GetBalancesAsync(
        IReadOnlyCollection<Supplier> suppliers, CancellationToken ct)
    {
        // Each supplier starts at its opening balance, so a supplier with no invoices, payments or
        // returns keeps exactly that value; ToDictionary throws if two suppliers share an Id.
        var dict = suppliers.ToDictionary(s => s.Id, s => s.OpeningBalance);
        if (suppliers.Count == 0) return dict;

        // Up to 500 suppliers are filtered in SQL with an id list; above that the id filter is
        // dropped, totals are grouped for every supplier, and the ContainsKey checks below discard
        // ids not in the list.
        var ids = suppliers.Count <= 500 ? suppliers.Select(s => s.Id).ToList() : null;

        // Purchases: outstanding = Total - Paid (matches
        // GetCurrentBalanceAsync below).
        var purchases = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.Status != PurchaseStatus.Cancelled &&
                        (ids == null || ids.Contains(p.SupplierId)))
            .GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.TotalAmount), Paid = g.Sum(x => x.PaidAmount) })
            .ToListAsync(ct);
        // For example, opening 1000 with invoices totalling 5000, of which 2000 was paid, gives
        // 4000 here.
        foreach (var p in purchases)
            if (dict.ContainsKey(p.SupplierId))
                dict[p.SupplierId] += p.Total - p.Paid;

        var payments = await _db.SupplierPayments.AsNoTracking()
            .Where(p => ids == null || ids.Contains(p.SupplierId))
            .GroupBy(p => p.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        // Separately recorded payments reduce the balance; continuing the example, payments of
        // 1500 leave 2500.
        foreach (var p in payments)
            if (dict.ContainsKey(p.SupplierId)) dict[p.SupplierId] -= p.Total;

        var returns = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => (int)r.RefundMode == 0 /* CreditNote */ &&
                        (int)r.ApprovalStatus == 1 /* Approved */ &&
                        (ids == null || ids.Contains(r.SupplierId)))
            .GroupBy(r => r.SupplierId)
            .Select(g => new { SupplierId = g.Key, Total = g.Sum(x => x.RefundAmount) })
            .ToListAsync(ct);
        // Approved credit-note returns reduce it last; a 300 return leaves a final balance of
        // 2200.
        foreach (var r in returns)
            if (dict.ContainsKey(r.SupplierId)) dict[r.SupplierId] -= r.Total;

        return dict;
    }

    /// <summary>
    /// Returns null when no supplier has the id; otherwise the balance comes from
    /// GetCurrentBalanceAsync, which loads the supplier again before summing.
    /// </summary>
    public async Task<SupplierDetailDto?> GetByIdAsync(
        int id, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s is null) return null;

        var balance = await GetCurrentBalanceAsync(id, ct);

        return new SupplierDetailDto(
            s.Id, s.Code, s.Name, s.Type.ToString(), s.SupplierGroupId,
            s.Phone,
            s.Email, s.Address, s.City, s.NtnNumber, s.CreditLimit, s.OpeningBalance,
            s.PaymentTermId, s.DiscountPct, s.TaxExempt, s.IsActive, balance);
    }

    /// <summary>
    /// Saves a new supplier and returns the identity key, which is only filled in once
    /// SaveChangesAsync has run.
    /// </summary>
    private async Task<int> CreateCoreAsync(
        UpsertSupplierDto dto, CancellationToken ct = default)
    {
        string code;
        // Numbering is used only when a "Supplier" format exists and is enabled; a missing format
        // counts as disabled.
        var useNumbering = (await _numberingService.GetFormatAsync("Supplier", ct))?.IsEnabled == true;
        if (useNumbering)
        {
            code = await _numberingService.GenerateAndConsumeNextNumberAsync("Supplier", ct);
        }
        else
        {
            // A code typed by the user is kept as given; a blank one is derived by AutoCodes from
            // every stored code, including rows hidden by global query filters.
            code = string.IsNullOrWhiteSpace(dto.Code)
                ? await AutoCodes.NextAsync(
                    _db.Suppliers.IgnoreQueryFilters().Select(s => s.Code), "S-", 5, ct)
                : dto.Code;
        }

        var entity = new Supplier
        {
            Code = code,
            Name = dto.Name,
            Type = Enum.Parse<SupplierType>(dto.Type),
            SupplierGroupId = dto.SupplierGroupId,
            Phone = dto.Phone,
            Email = dto.Email,
            Address = dto.Address,
            City = dto.City,
            NtnNumber = dto.NtnNumber,
            CreditLimit = dto.CreditLimit,
            OpeningBalance = dto.OpeningBalance,
            PaymentTermId = dto.PaymentTermId,
            DiscountPct = dto.DiscountPct,
            TaxExempt = dto.TaxExempt,
            IsActive = dto.IsActive
        };
        _db.Suppliers.Add(entity);
        await _db.SaveChangesAsync(ct);
        return entity.Id;
    }

    public async Task<int> CreateAsync(UpsertSupplierDto dto, CancellationToken ct = default)
    {
        // Check runs before any work is done, and Record runs only after CreateCoreAsync returns,
        // so a create that throws is not recorded.
        RetailPOS.Domain.Branding.DemoMode.Check("Suppliers", 1);
        var created = await CreateCoreAsync(dto, ct);
        RetailPOS.Domain.Branding.DemoMode.Record("Suppliers", 1);
        return created;
    }

    /// <summary>
    /// Overwrites every editable field on the tracked supplier, nulls included; a blank Code is the
    /// one value that leaves the stored field unchanged.
    /// </summary>
    public async Task UpdateAsync(
        int id, UpsertSupplierDto dto, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new KeyNotFoundException($"Supplier {id} not found.");
        if (!string.IsNullOrWhiteSpace(dto.Code))
            s.Code = dto.Code;
        s.Name = dto.Name;
        s.Type = Enum.Parse<SupplierType>(dto.Type);
        s.SupplierGroupId = dto.SupplierGroupId;
        s.Phone = dto.Phone;
        s.Email = dto.Email;
        s.Address = dto.Address;
        s.City = dto.City;
        s.NtnNumber = dto.NtnNumber;
        s.CreditLimit = dto.CreditLimit;
        s.OpeningBalance = dto.OpeningBalance;
        s.PaymentTermId = dto.PaymentTermId;
        s.DiscountPct = dto.DiscountPct;
        s.TaxExempt = dto.TaxExempt;
        s.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id; otherwise the supplier is removed and saved
    /// at once.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var s = await _db.Suppliers.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new KeyNotFoundException($"Supplier {id} not found.");
        _db.Suppliers.Remove(s);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An unknown supplier yields 0 instead of an error, so callers cannot tell it apart from a
    /// settled account.
    /// </summary>
    public async Task<decimal> GetCurrentBalanceAsync(
        int supplierId, CancellationToken ct = default)
    {
        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == supplierId, ct);
        if (supplier is null) return 0m;

        // Each sum is cast to decimal? so that SumAsync over no rows returns null, which then
        // becomes 0; with no rows of any kind the result is just the opening balance.
        var purchasesTotal = await _db.PurchaseInvoices
            .Where(p => p.SupplierId == supplierId && p.Status != PurchaseStatus.Cancelled)
            .SumAsync(p => (decimal?)p.TotalAmount, ct) ?? 0m;

        // What the supplier is owed:
        //   OpeningBalance + every non-cancelled purchase's grand
        //   total - every payment made at purchase (saved as
        //   `PaidAmount` on the invoice) - every separately recorded
        //   `SupplierPayment` - every approved credit-note return's
        //   RefundAmount.
        var paidAtPurchaseTotal = await _db.PurchaseInvoices
            .Where(p => p.SupplierId == supplierId && p.Status != PurchaseStatus.Cancelled)
            .SumAsync(p => (decimal?)p.PaidAmount, ct) ?? 0m;

        // Supplier payments are counted whatever their date, so the result is the balance as of
        // every recorded payment.
        var paidAfterPurchaseTotal = await _db.SupplierPayments
            .Where(p => p.SupplierId == supplierId)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var returnRefundTotal = await _db.PurchaseReturns
            .Where(r => r.SupplierId == supplierId
                     && r.RefundMode == RetailPOS.Domain.Enums.ReturnRefundMode.CreditNote
                     && r.ApprovalStatus == RetailPOS.Domain.Entities.ReturnApprovalStatus.Approved)
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;

        return supplier.OpeningBalance + purchasesTotal - paidAtPurchaseTotal - paidAfterPurchaseTotal - returnRefundTotal;
    }

    /// <summary>
    /// Groups come back in whatever order the database returns them, since no ordering is applied.
    /// </summary>
    public async Task<IReadOnlyList<SupplierGroupDto>> GetGroupsAsync(
        CancellationToken ct = default)
        => await _db.SupplierGroups.AsNoTracking()
            .Select(g => new SupplierGroupDto(g.Id, g.Name))
            .ToListAsync(ct);

    /// <summary>
    /// Payment terms are likewise unordered and carry their day count.
    /// </summary>
    public async Task<IReadOnlyList<PaymentTermDto>> GetPaymentTermsAsync(
        CancellationToken ct = default)
        => await _db.PaymentTerms.AsNoTracking()
            .Select(t => new PaymentTermDto(t.Id, t.Name, t.Days))
            .ToListAsync(ct);

    /// <summary>
    /// Records a payment and the matching journal entry, and returns the new payment's id.
    /// </summary>
    public async Task<int> RecordPaymentAsync(
        int supplierId, decimal amount, string paymentMode, string? reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null,
        int? terminalId = null, int? moneyAccountId = null,
        CancellationToken ct = default)
    {
        // A zero or negative amount is rejected before any database access.
        if (amount <= 0)
            throw new InvalidOperationException("Payment amount must be greater than zero.");

        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId, ct)
            ?? throw new KeyNotFoundException($"Supplier {supplierId} not found.");

        // The transaction opens only after the supplier is found. Both SaveChangesAsync calls
        // below run inside it, so if the journal step throws, disposal without a commit rolls back
        // the payment too.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        string receiptNo;
        if ((await _numberingService.GetFormatAsync("SupplierPaymentVoucher", ct))?.IsEnabled == true)
        {
            receiptNo = await _numberingService.GenerateAndConsumeNextNumberAsync("SupplierPaymentVoucher", ct);
        }
        else
        {
            // The fallback number follows the highest one already used in the payment's calendar
            // month, four digits; after SPV-2403-0012 a payment dated 2024-03 gets SPV-2403-0013.
            // It covers all suppliers, so deleting a payment from the month repeats no number.
            var prefix = $"SPV-{paymentDate:yyMM}-";
            // Every receipt number with this month's prefix is loaded and its suffix parsed in
            // memory; a suffix that is not a number counts as 0, and an empty month gives 0, so
            // the first voucher is 0001.
            var countForMonth = (await _db.SupplierPayments.IgnoreQueryFilters()
                .Where(p => p.ReceiptNo.StartsWith(prefix))
                .Select(p => p.ReceiptNo)
                .ToListAsync(ct))
                .Select(r => int.TryParse(r.Substring(prefix.Length), out var n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max();
            receiptNo = $"{prefix}{(countForMonth + 1):D4}";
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
            MoneyAccountId = paymentMode == "Cash" ? null : moneyAccountId,
        };
        _db.SupplierPayments.Add(payment);
        // The payment is saved first so that it exists inside the transaction before the journal
        // entry that refers to its receipt number.
        await _db.SaveChangesAsync(ct);

        // Journal Entry for supplier payment (Debit Payables, Credit Cash/Bank)
        var payableAccount = await _db.GetSystemAccountAsync("2000", ct);
        // For Bank or Cheque the resolver is told that a bank account is required; Cash passes no
        // specific account.
        var creditAccount = await _db.ResolveMoneyAccountAsync(
            DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode),
            paymentMode == "Cash" ? null : moneyAccountId,
            requireBankForElectronicModes: paymentMode is "Bank" or "Cheque",
            ct: ct);

        // The two lines balance, each carrying the full amount: payables are debited and the
        // resolved cash or bank account is credited.
        var journal = new JournalEntry
        {
            VoucherNo = "JV-" + receiptNo,
            VoucherType = VoucherType.Payment,
            EntryDate = paymentDate,
            Description = "Supplier payment made - " + supplier.Name,
            ReferenceNo = receiptNo,
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = payableAccount.Id, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = creditAccount.Id, DebitAmount = 0, CreditAmount = amount }
            }
        };
        _db.JournalEntries.Add(journal);
        await _db.SaveChangesAsync(ct);
        // Commit happens only after both saves succeed.
        await transaction.CommitAsync(ct);

        return payment.Id;
    }

    /// <summary>
    /// Lists a supplier's payments, newest payment date first.
    /// </summary>
    public async Task<IReadOnlyList<SupplierPaymentDto>> GetPaymentHistoryAsync(
        int supplierId, CancellationToken ct = default)
        => await _db.SupplierPayments
            .AsNoTracking()
            .Where(p => p.SupplierId == supplierId)
            .OrderByDescending(p => p.PaymentDate)
            .Select(p => new SupplierPaymentDto(
                p.Id, p.ReceiptNo, p.Amount, p.PaymentMode.ToString(),
                p.Reference, p.PaymentDate, p.SlipNo, p.Notes))
            .ToListAsync(ct);

    /// <summary>
    /// Returns null for an unknown supplier; otherwise it returns dated ledger rows with a running
    /// balance, plus the closing balance.
    /// </summary>
    public async Task<SupplierLedgerDto?> GetLedgerAsync(
        int supplierId, CancellationToken ct = default)
    {
        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == supplierId, ct);
        if (supplier is null) return null;

        // Approved credit-note returns are listed as ledger rows too,
        // using the same rule as GetCurrentBalanceAsync, so the running
        // balance and the closing balance agree.
        var invoices = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.SupplierId == supplierId && i.Status != PurchaseStatus.Cancelled)
            .Select(i => new { i.InvoiceDate, i.InvoiceNo, i.TotalAmount, i.PaidAmount })
            .ToListAsync(ct);

        var payments = await _db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId)
            .Select(p => new { p.PaymentDate, p.ReceiptNo, p.Amount })
            .ToListAsync(ct);

        var credits = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.SupplierId == supplierId
                     && r.RefundMode == RetailPOS.Domain.Enums.ReturnRefundMode.CreditNote
                     && r.ApprovalStatus == RetailPOS.Domain.Entities.ReturnApprovalStatus.Approved)
            .Select(r => new { r.ReturnDate, r.ReturnNo, r.RefundAmount })
            .ToListAsync(ct);

        var rows = new List<(DateTime Date, string Ref, string Type, decimal Debit, decimal Credit)>();
        foreach (var i in invoices)
            rows.Add((i.InvoiceDate, i.InvoiceNo, "Purchase Invoice", i.TotalAmount, i.PaidAmount));
        foreach (var p in payments)
            rows.Add((p.PaymentDate, p.ReceiptNo, "Payment", 0m, p.Amount));
        foreach (var c in credits)
            rows.Add((c.ReturnDate, c.ReturnNo, "Return (Credit Note)", 0m, c.RefundAmount));

        var entries = new List<SupplierLedgerEntryDto>();
        var running = supplier.OpeningBalance;
        // Rows are sorted by date only. OrderBy is stable, so on equal dates invoices come before
        // payments, and payments before credit notes. For example, opening 1000, an invoice of
        // 5000 with 2000 paid, then a payment of 1500 give running balances of 4000 and 2500.
        foreach (var row in rows.OrderBy(r => r.Date))
        {
            running += row.Debit - row.Credit;
            entries.Add(new SupplierLedgerEntryDto(
                row.Date, row.Ref, row.Type, row.Debit, row.Credit, running));
        }

        // The closing figure is queried again through GetCurrentBalanceAsync rather than taken
        // from the last running value; with no rows it equals the opening balance.
        var closing = await GetCurrentBalanceAsync(supplierId, ct);

        return new SupplierLedgerDto(
            supplier.Id, supplier.Name,
            supplier.OpeningBalance, closing, entries);
    }
}
