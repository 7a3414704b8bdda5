/*
 * Reads and writes customer accounts and works out what each one owes, all through one shared EF
 * Core context. A balance is the opening balance, plus the unpaid part of each completed sale (net
 * total minus amount paid plus change given), minus customer payments, minus approved sales
 * returns refunded as credit. GetBalancesAsync works out balances for a whole list with grouped
 * queries, and GetCurrentBalanceAsync does the same sum for one customer. Creating or updating a
 * customer saves the row first, then posts any opening-balance change against account "1100".
 * Receipts are stored as a CustomerPayment plus a journal voucher named "JV-" followed by the
 * receipt number, and later edits and deletes find that voucher by the same name.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class CustomerService : ICustomerService
{
    /// <summary>
    /// Every query, save and transaction in this class goes through this one context, so tracked
    /// changes left by one call are still there for the next call on the same instance.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Supplies customer codes and receipt numbers, but only when a numbering format exists for
    /// that document and is enabled.
    /// </summary>
    private readonly INumberingService _numberingService;

    public CustomerService(RetailPosDbContext db, INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    /// <summary>
    /// Returns every customer, ordered by name, when the search text is null, empty or whitespace.
    /// Otherwise it returns customers whose name, code or phone contains the trimmed text.
    /// </summary>
    public async Task<IReadOnlyList<CustomerListItemDto>> SearchAsync(string? searchText, CancellationToken ct = default)
    {
        var query = _db.Customers.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Surrounds the trimmed text with wildcards for a "contains" match, so the input "  ab
            // " becomes "%ab%".
            var pattern = $"%{searchText.Trim()}%";
            // The null check on Phone keeps customers without a phone out of the phone test, and
            // they can still match on name or code.
            query = query.Where(c =>
                EF.Functions.Like(c.Name, pattern) ||
                EF.Functions.Like(c.Code, pattern) ||
                (c.Phone != null && EF.Functions.Like(c.Phone, pattern)));
        }

        // The filtered customers are loaded here so that balances and the DTO fields can be read
        // from them in memory.
        var customers = await query.OrderBy(c => c.Name).ToListAsync(ct);

        // Every loaded customer has a key in the result, so the balances[c.Id] lookup further down
        // cannot miss.
        var balances = await GetBalancesAsync(customers, ct);

        // Head account, group and the most recent sale in one trip rather
        // than one per row.
        var extras = await query
            .Select(c => new
            {
                c.Id,
                Head = c.ParentCustomer != null ? c.ParentCustomer.Name : null,
                Group = c.CustomerGroup != null ? c.CustomerGroup.Name : null,
                LastAmount = _db.SalesInvoices
                    .Where(s => s.CustomerId == c.Id && s.Status == SalesInvoiceStatus.Completed)
                    .OrderByDescending(s => s.InvoiceDate).ThenByDescending(s => s.Id)
                    .Select(s => (decimal?)s.NetTotal)
                    .FirstOrDefault(),
                LastDate = _db.SalesInvoices
                    .Where(s => s.CustomerId == c.Id && s.Status == SalesInvoiceStatus.Completed)
                    .OrderByDescending(s => s.InvoiceDate).ThenByDescending(s => s.Id)
                    .Select(s => (DateTime?)s.InvoiceDate)
                    .FirstOrDefault()
            })
            .ToDictionaryAsync(x => x.Id, ct);

        // Capacity is set to the customer count because exactly one DTO is added for each loaded
        // customer.
        var list = new List<CustomerListItemDto>(customers.Count);
        foreach (var c in customers)
        {
            // A customer present in the first query but missing from the extras query leaves l
            // null, and that customer's head, group and last-sale fields then come out null.
            // LastAmount and LastDate use the same ordering, so both describe one invoice: the
            // latest date, with ties going to the highest invoice Id.
            extras.TryGetValue(c.Id, out var l);
            list.Add(new CustomerListItemDto(
                c.Id, c.Code, c.Name, c.Phone, c.Type.ToString(), c.CreditLimit, balances[c.Id], c.IsActive,
                City: c.City,
                Head: l?.Head,
                LastAmount: l?.LastAmount,
                LastDate: l?.LastDate,
                Group: l?.Group));
        }
        return list;
    }

    /// Every one of these balances, with three queries rather than one
    /// per customer.
    internal async Task<Dictionary<int, decimal>> GetBalancesAsync(
        IReadOnlyCollection<Customer> customers, CancellationToken ct)
    {
        // Seeding with the opening balance means a customer with no sales, payments or returns
        // keeps exactly that figure. It also gives every customer a key before any sums are
        // applied.
        var balance = customers.ToDictionary(c => c.Id, c => c.OpeningBalance);
        // An empty list returns an empty dictionary and runs no queries.
        if (customers.Count == 0) return balance;

        // Up to 500 customers, each query is limited to their ids. Above that, ids is null, so the
        // three queries read every customer's rows, and the ContainsKey checks below discard the
        // totals for customers outside the list.
        var ids = customers.Count <= 500 ? customers.Select(c => c.Id).ToList() : null;

        var sales = _db.SalesInvoices.AsNoTracking().Where(s => s.Status == SalesInvoiceStatus.Completed);
        if (ids != null) sales = sales.Where(s => ids.Contains(s.CustomerId));
        // One grouped row per customer holds three sums over that customer's completed invoices.
        var billed = await sales.GroupBy(s => s.CustomerId)
            .Select(g => new { CustomerId = g.Key,
                Net  = g.Sum(x => x.NetTotal),
                Paid = g.Sum(x => x.AmountPaid),
                Change = g.Sum(x => x.ChangeGiven) })
            .ToListAsync(ct);
        // Worked example: opening 100, net 250, paid 300, change 50 gives 100 + 250 - (300 - 50) =
        // 100. With paid 100 and change 0 instead, the balance becomes 250.
        foreach (var i in billed)
            if (balance.ContainsKey(i.CustomerId)) balance[i.CustomerId] += i.Net - (i.Paid - i.Change);

        // Every payment row counts, whatever its mode, and it lowers the balance.
        var payments = _db.CustomerPayments.AsNoTracking().AsQueryable();
        if (ids != null) payments = payments.Where(p => ids.Contains(p.CustomerId));
        var collected = await payments.GroupBy(p => p.CustomerId)
            .Select(g => new { g.Key, Total = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        foreach (var i in collected)
            if (balance.ContainsKey(i.Key)) balance[i.Key] -= i.Total;

        // Approved credit notes against the account reduce what is owed.
        var returns = _db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == RefundMode.Credit && r.ApprovalStatus == ApprovalStatus.Approved);
        // Only returns refunded as credit and approved are counted. Returns refunded any other way
        // do not change the balance.
        if (ids != null) returns = returns.Where(r => ids.Contains(r.CustomerId));
        var refunds = await returns
            .GroupBy(r => r.CustomerId)
            .Select(g => new { g.Key, Total = g.Sum(x => x.RefundAmount) })
            .ToListAsync(ct);
        foreach (var i in refunds)
            if (balance.ContainsKey(i.Key)) balance[i.Key] -= i.Total;

        // Balances can go negative when payments and credits exceed what was billed.
        return balance;
    }

    /// <summary>
    /// Returns null for an unknown id. The balance comes from GetCurrentBalanceAsync, which looks
    /// the customer up a second time.
    /// </summary>
    public async Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var c = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c == null) return null;

        var balance = await GetCurrentBalanceAsync(id, ct);

        return new CustomerDetailDto(
            c.Id, c.Code, c.Name, c.Type.ToString(), c.CustomerGroupId, c.Phone, c.Email, c.Address, c.City,
            c.CnicOrTaxNo, c.CreditLimit, c.OpeningBalance, c.LoyaltyPoints, c.DiscountPct, c.TaxExempt, c.IsActive,
            balance, VatNumber: c.VatNumber, Crn: c.Crn,
            BuildingNumber: c.BuildingNumber, District: c.District,
            PostalCode: c.PostalCode, AdditionalNumber: c.AdditionalNumber,
            ParentCustomerId: c.ParentCustomerId);
    }

    /// A parent must exist, must not be the account itself, and the
    /// chain up from it must not lead back to the account (a cycle
    /// would make every balance rollup loop forever).
    private async Task ValidateParentAsync(int? customerId, int? parentId, CancellationToken ct)
    {
        // Without a proposed parent there is nothing to check.
        if (parentId is not { } parent) return;
        // On create, customerId is null, so this check and the one inside the loop can never
        // match. Only the existence check applies then.
        if (parent == customerId)
            throw new InvalidOperationException("A customer cannot be its own head account.");

        // Loads the id-to-parent map for every customer that has a parent, so the walk below needs
        // no further queries.
        var parents = await _db.Customers.AsNoTracking()
            .Where(c => c.ParentCustomerId != null)
            .Select(c => new { c.Id, Parent = c.ParentCustomerId!.Value })
            .ToDictionaryAsync(c => c.Id, c => c.Parent, ct);

        // A parent id that matches no customer row is rejected before the chain is walked.
        if (!await _db.Customers.AsNoTracking().AnyAsync(c => c.Id == parent, ct))
            throw new InvalidOperationException("The head account no longer exists.");

        // Worked example: customer 5 with proposed parent 8, where 8's parent is 3 and 3's parent
        // is 5. The walk visits 8, then 3, then 5, and throws at 5. The walk ends when it reaches
        // a node with no entry in the map.
        var seen = new HashSet<int>();
        int? step = parent;
        while (step is { } node)
        {
            // Reaching a node a second time means the chain above has a loop that does not pass
            // through this customer. The walk stops there without throwing.
            if (!seen.Add(node)) break; // a loop further up is not for us to mend here
            if (node == customerId)
                throw new InvalidOperationException("That head account is one of this customer's own sub accounts.");
            step = parents.TryGetValue(node, out var up) ? up : null;
        }
    }

    private async Task<int> CreateCoreAsync(UpsertCustomerDto dto, CancellationToken ct = default)
    {
        string code;
        // When the "Customer" format is enabled, the generated number is used and any code in the
        // dto is ignored.
        var format = await _numberingService.GetFormatAsync("Customer", ct);
        if (format?.IsEnabled == true)
        {
            code = await _numberingService.GenerateAndConsumeNextNumberAsync("Customer", ct);
        }
        else
        {
            // A blank dto code takes the next "C-" code. IgnoreQueryFilters makes rows hidden by
            // global query filters count too when that code is chosen.
            code = string.IsNullOrWhiteSpace(dto.Code)
                ? await AutoCodes.NextAsync(_db.Customers.IgnoreQueryFilters().Select(c => c.Code), "C-", 5, ct)
                : dto.Code!;
        }

        // Runs before the entity is built, so an invalid parent means nothing is added or saved.
        await ValidateParentAsync(null, dto.ParentCustomerId, ct);

        // Enum.Parse throws when CustomerType does not name a CustomerAccountType member, and
        // nothing is saved in that case.
        var entity = new Customer
        {
            Code = code,
            ParentCustomerId = dto.ParentCustomerId,
            Name = dto.Name,
            Type = Enum.Parse<CustomerAccountType>(dto.CustomerType),
            CustomerGroupId = dto.CustomerGroupId,
            Phone = dto.Phone,
            Email = dto.Email,
            Address = dto.Address,
            City = dto.City,
            CnicOrTaxNo = dto.CnicOrTaxNo,
            VatNumber = dto.VatNumber,
            Crn = dto.Crn,
            BuildingNumber = dto.BuildingNumber,
            District = dto.District,
            PostalCode = dto.PostalCode,
            AdditionalNumber = dto.AdditionalNumber,
            CreditLimit = dto.CreditLimit,
            OpeningBalance = dto.OpeningBalance,
            DiscountPct = dto.DiscountPct,
            TaxExempt = dto.TaxExempt,
            IsActive = dto.IsActive
        };

        _db.Customers.Add(entity);
        // Saving before posting gives the entity its Id, which the voucher number "OB-C{Id}"
        // needs.
        await _db.SaveChangesAsync(ct);

        // For a new account the whole opening balance is passed as the change, because nothing has
        // been posted against it yet.
        await _db.PostOpeningBalanceChangeAsync(
            $"OB-C{entity.Id}", $"Opening balance - {entity.Name}", "OPEN-" + entity.Code, "1100",
            entity.OpeningBalance, ct);

        return entity.Id;
    }

    public async Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default)
    {
        // Record only runs after CreateCoreAsync returns. A failed create reaches the check but is
        // never recorded.
        RetailPOS.Domain.Branding.DemoMode.Check("Customers", 1);
        var id = await CreateCoreAsync(dto, ct);
        RetailPOS.Domain.Branding.DemoMode.Record("Customers", 1);
        return id;
    }

    public async Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default)
    {
        // Loaded with tracking so the assignments below are written by SaveChangesAsync.
        var entity = await _db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Customer {id} not found.");

        // A blank code leaves the stored code as it is.
        if (!string.IsNullOrWhiteSpace(dto.Code))
        {
            entity.Code = dto.Code!;
        }
        entity.Name = dto.Name;
        entity.Type = Enum.Parse<CustomerAccountType>(dto.CustomerType);
        entity.CustomerGroupId = dto.CustomerGroupId;
        // The check runs against the entity's own id before the new parent is assigned. If it
        // throws, SaveChangesAsync is never reached.
        await ValidateParentAsync(entity.Id, dto.ParentCustomerId, ct);
        entity.ParentCustomerId = dto.ParentCustomerId;
        entity.Phone = dto.Phone;
        entity.Email = dto.Email;
        entity.Address = dto.Address;
        entity.City = dto.City;
        entity.CnicOrTaxNo = dto.CnicOrTaxNo;
        entity.VatNumber = dto.VatNumber;
        entity.Crn = dto.Crn;
        entity.BuildingNumber = dto.BuildingNumber;
        entity.District = dto.District;
        entity.PostalCode = dto.PostalCode;
        entity.AdditionalNumber = dto.AdditionalNumber;
        entity.CreditLimit = dto.CreditLimit;

        // Re-posting the whole balance would double every other transaction
        // already booked against the account.
        var openingChange = dto.OpeningBalance - entity.OpeningBalance;
        // openingChange has to be taken before this overwrite. Worked example: old 500 and new 650
        // posts 150, and an unchanged balance posts 0.
        entity.OpeningBalance = dto.OpeningBalance;
        entity.DiscountPct = dto.DiscountPct;
        entity.TaxExempt = dto.TaxExempt;
        entity.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);

        // Uses the same voucher number as creation, "OB-C{Id}", and the current code and name.
        await _db.PostOpeningBalanceChangeAsync(
            $"OB-C{entity.Id}", $"Opening balance - {entity.Name}", "OPEN-" + entity.Code, "1100",
            openingChange, ct);
    }

    /// <summary>
    /// Unknown ids throw. What happens to the customer's invoices, payments or vouchers depends on
    /// how the model's relationships are configured.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Customer {id} not found.");
        _db.Customers.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<decimal> GetCurrentBalanceAsync(int customerId, CancellationToken ct = default)
    {
        // An unknown customer returns 0, the same value as a settled account.
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null) return 0m;

        // Each invoice's remainder is loaded and summed in memory, not in the database.
        var sales = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status == SalesInvoiceStatus.Completed)
            .Select(s => new { s.NetTotal, Paid = s.AmountPaid - s.ChangeGiven })
            .ToListAsync(ct);
        var salesTotal = sales.Sum(s => s.NetTotal - s.Paid);

        // Casting to decimal? makes the sum null when there are no rows, and the ?? turns that
        // into 0.
        var paymentsTotal = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var returnsTotal = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.RefundMode == RefundMode.Credit
                        && r.ApprovalStatus == ApprovalStatus.Approved)
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;

        // Worked example: opening 100, sales remainder 400, payments 250, credit returns 50 gives
        // 200.
        return customer.OpeningBalance + salesTotal - paymentsTotal - returnsTotal;
    }

    /// <summary>
    /// Returns null for an unknown customer.
    /// </summary>
    public async Task<CustomerLedgerDto?> GetLedgerAsync(int customerId, CancellationToken ct = default)
    {
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null) return null;

        // Invoices are ordered by date alone, so invoices on the same date may come back in any
        // order.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status == SalesInvoiceStatus.Completed)
            .OrderBy(s => s.InvoiceDate)
            .Select(s => new { s.InvoiceDate, s.InvoiceNo, s.NetTotal, Kept = s.AmountPaid - s.ChangeGiven })
            .ToListAsync(ct);

        var entries = new List<CustomerLedgerEntryDto>();
        // The running balance starts from the opening balance and only ever adds invoice
        // remainders.
        var runningBalance = customer.OpeningBalance;

        foreach (var inv in invoices)
        {
            // Worked example: net 300 with 120 kept gives 180 due, and the running balance rises
            // by 180.
            var balanceDue = inv.NetTotal - inv.Kept;
            runningBalance += balanceDue;
            entries.Add(new CustomerLedgerEntryDto(inv.InvoiceDate, inv.InvoiceNo, inv.NetTotal, inv.Kept, balanceDue, runningBalance));
        }

        // The closing figure also subtracts payments and credit returns, which have no entries in
        // this list, so it can differ from the last running balance.
        var closing = await GetCurrentBalanceAsync(customerId, ct);

        return new CustomerLedgerDto(customer.Id, customer.Name, customer.OpeningBalance, closing, entries);
    }

    /// Customer balances for the receivables report: the active customers
    /// who owe something, largest balance first.
    public async Task<IReadOnlyList<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default)
    {
        // Inactive customers are left out, even when they still owe money.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        var balances = await GetBalancesAsync(customers, ct);

        var owing = new List<CustomerListItemDto>();
        foreach (var c in customers)
        {
            var balance = balances[c.Id];
            // Zero and negative balances, meaning settled or in credit, are skipped.
            if (balance > 0m)
            {
                owing.Add(new CustomerListItemDto(
                    c.Id, c.Code, c.Name, c.Phone, c.Type.ToString(), c.CreditLimit, balance, c.IsActive,
                    null, null, null, null, null));
            }
        }

        // The stable sort keeps name order among customers with equal balances.
        return owing.OrderByDescending(c => c.CurrentBalance).ToList();
    }

    /// Posts a cash receipt to the customer and a financial-settlement
    /// voucher (cash debit / A/R credit) in one transaction, so the AR
    /// subledger and the AR control cannot drift apart. Cash lands in the
    /// chosen till's own account so each till reconciles on its own.
    public async Task<int> RecordPaymentAsync(
        int customerId, decimal amount, string paymentMode, string? reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null,
        int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default)
    {
        // Zero and negative amounts are rejected before anything is read or written.
        if (amount <= 0)
            throw new InvalidOperationException("Payment amount must be greater than zero.");

        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct)
                       ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // With a caller's transaction, the receipt commits or rolls back with the caller.
        var transaction = _db.Database.CurrentTransaction == null ? await _db.Database.BeginTransactionAsync(ct) : null;
        // There is no catch. If this method started the transaction and an exception escapes
        // before the commit, disposing it in finally discards the work.
        try
        {
            string receiptNo;
            // The enabled "CustomerPaymentReceipt" format takes priority over the monthly "CRV-"
            // series.
            var customerReceiptFormat = await _numberingService.GetFormatAsync("CustomerPaymentReceipt", ct);
            if (customerReceiptFormat?.IsEnabled == true)
            {
                receiptNo = await _numberingService.GenerateAndConsumeNextNumberAsync("CustomerPaymentReceipt", ct);
            }
            else
            {
                // yyMM gives a two-digit year followed by a two-digit month, so receipts from the
                // same month share one prefix.
                var ym = paymentDate.ToString("yyMM");
                // This number is used when no numbering format is enabled. It follows the highest
                // suffix already used by any customer's receipt in the payment's month. With 0003 the
                // highest, the next gets suffix 0004.
                receiptNo = await PartyPaymentEdits.NextNumberAsync(
                    _db.CustomerPayments.Select(p => p.ReceiptNo), "CRV-" + ym + "-", ct);
            }

            var payment = new CustomerPayment
            {
                ReceiptNo = receiptNo,
                CustomerId = customerId,
                Amount = amount,
                PaymentMode = Enum.Parse<Domain.Enums.PaymentMode>(paymentMode),
                Reference = reference,
                PaymentDate = paymentDate,
                SlipNo = slipNo,
                Notes = notes,
                TerminalId = terminalId,
                // Cash belongs to a till, so the choice behind the screen is
                // dropped rather than trusted: someone leaving it set would
                // otherwise land a collection in a bank register instead. A
                // bank or a cheque is a single account and keeps the choice.
                MoneyAccountId = paymentMode == "Cash" ? null : moneyAccountId
            };

            _db.CustomerPayments.Add(payment);
            // The payment row is written inside the transaction, so when this method owns the
            // transaction, a failure while building the voucher rolls the row back with it.
            await _db.SaveChangesAsync(ct); // PK

            // The money account (till / bank) is debited
            var cashOrBankAccount = await _db.ResolveMoneyAccountAsync(
                DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode), payment.MoneyAccountId,
                paymentMode is "Bank" or "Cheque", ct);
            var arAccount = await _db.GetSystemAccountAsync("1100", ct);          // Accounts Receivable

            // Both lines carry the same amount, one as a debit and one as a credit, so the voucher
            // balances.
            var journal = new JournalEntry
            {
                VoucherNo = "JV-" + receiptNo,
                VoucherType = VoucherType.Receipt,
                EntryDate = paymentDate,
                Description = "Customer payment received - " + customer.Name,
                ReferenceNo = receiptNo,
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = cashOrBankAccount.Id, DebitAmount = amount, CreditAmount = 0 },
                    new() { AccountId = arAccount.Id, DebitAmount = 0, CreditAmount = amount }
                }
            };
            _db.JournalEntries.Add(journal);

            await _db.SaveChangesAsync(ct);
            // A transaction owned by a caller is left for the caller to commit.
            if (transaction != null) await transaction.CommitAsync(ct);
            return payment.Id;
        }
        finally
        {
            if (transaction != null) await transaction.DisposeAsync();
        }
    }

    /// Changes the amount, the mode, the account and the date, because a
    /// miskeyed receipt is the ordinary case and must not cost its number.
    /// The journal entry is rewritten to match.
    public async Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default)
    {
        var payment = await _db.CustomerPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct)
                      ?? throw new KeyNotFoundException("Receipt not found.");

        // The validated amount and mode come back from the helper, and the payment is updated with
        // those rather than with the raw dto values.
        var (amount, mode) = PartyPaymentEdits.Validate(payment.PaymentMode, payment.Amount, dto);
        // These checks run before the transaction starts. Checking both the old and the new date
        // stops a receipt being moved out of, or into, a closed period.
        await _db.EnsureCanChangeAsync("CustomerReceipts", payment.PaymentDate, ct);
        await _db.EnsurePeriodOpenAsync(payment.PaymentDate, ct);
        await _db.EnsurePeriodOpenAsync(dto.PaymentDate, ct);

        var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            payment.Amount = amount;
            payment.PaymentMode = mode;
            // As when recording, a cash receipt drops any chosen account.
            payment.MoneyAccountId = mode == Domain.Enums.PaymentMode.Cash ? null : dto.MoneyAccountId;
            payment.PaymentDate = dto.PaymentDate;
            // Blank text fields are stored as null, and other text is trimmed.
            payment.Reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference!.Trim();
            payment.SlipNo = string.IsNullOrWhiteSpace(dto.SlipNo) ? null : dto.SlipNo!.Trim();
            payment.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes!.Trim();

            // The rebuilt lines use the money account that was just set on the payment, so the
            // voucher follows the edited mode.
            var lines = await PartyPaymentEdits.LinesAsync(
                _db, true, amount, mode, payment.MoneyAccountId, ct);

            // The voucher is found by the same "JV-" plus receipt number name used when the
            // receipt was recorded.
            var existing = await _db.FindJournalAsync("JV-" + payment.ReceiptNo, ct);
            if (existing == null)
            {
                // No entry exists yet; the edit creates it.
                _db.JournalEntries.Add(new JournalEntry
                {
                    VoucherNo = "JV-" + payment.ReceiptNo,
                    VoucherType = VoucherType.Receipt,
                    EntryDate = payment.PaymentDate,
                    Description = "Customer payment received",
                    ReferenceNo = payment.ReceiptNo,
                    Lines = lines
                });
            }
            else
            {
                // The existing description is kept, and the default text is used only when it is
                // null.
                _db.RewriteJournal(existing, payment.PaymentDate,
                    existing.Description ?? "Customer payment received", lines);
            }

            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // Rolling back with CancellationToken.None lets the rollback finish even when ct has
            // fired. Clearing the tracker drops the half-applied edits so this context does not
            // save them later.
            await transaction.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
        finally
        {
            if (transaction != null) await transaction.DisposeAsync();
        }
    }

    public async Task DeletePaymentAsync(int paymentId, CancellationToken ct = default)
    {
        var payment = await _db.CustomerPayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct)
                      ?? throw new KeyNotFoundException("Receipt not found.");

        var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // A set-off is undone as a whole.
            if (payment.PaymentMode == Domain.Enums.PaymentMode.Transfer)
            {
                await PartyPaymentEdits.DeleteSetOffAsync(_db, payment.ReceiptNo, ct);
            }
            else
            {
                // The change and period checks run inside the transaction, so a refusal rolls it
                // back through the catch below.
                await _db.EnsureCanChangeAsync("CustomerReceipts", payment.PaymentDate, ct);
                await _db.EnsurePeriodOpenAsync(payment.PaymentDate, ct);
                _db.CustomerPayments.Remove(payment);
                // The payment and its voucher are removed in the same save.
                _db.RemoveJournal(await _db.FindJournalAsync("JV-" + payment.ReceiptNo, ct));
            }
            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // As in UpdatePaymentAsync, the rollback ignores cancellation and the tracker is
            // cleared before the exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
        finally
        {
            if (transaction != null) await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Newest receipts come first. An unknown customer gives an empty list rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default)
    {
        return await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .OrderByDescending(p => p.PaymentDate)
            .Select(p => new CustomerPaymentDto(
                p.Id, p.ReceiptNo, p.Amount, p.PaymentMode.ToString(), p.Reference, p.PaymentDate, p.SlipNo, p.Notes, p.MoneyAccountId))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The panel accounts (insurers, companies) that can be billed: active customers registered
    /// as an active panel, by name. Id is the customer's id.
    /// </summary>
    internal static async Task<List<(int Id, string Name)>> ActivePanelsAsync(RetailPosDbContext db, CancellationToken ct)
    {
        // Only a panel that is active and whose customer is also active is returned.
        var rows = await db.PharmacyPanels.AsNoTracking()
            .Where(p => p.IsActive && p.Customer.IsActive)
            .OrderBy(p => p.Customer.Name)
            .Select(p => new { p.CustomerId, p.Customer.Name })
            .ToListAsync(ct);
        // Distinct merges repeated (Id, Name) pairs, so a customer with several active panel rows
        // appears once.
        return rows.Select(r => (r.CustomerId, r.Name)).Distinct().ToList();
    }
}
