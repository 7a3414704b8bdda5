/*
 * Looks up, creates, edits and deletes customers, and works out what each customer owes from the
 * ledger rather than from a stored column. Opening balance, completed invoices, recorded payments
 * and approved credit-note returns are combined by one shared formula. GetBalancesAsync applies
 * that formula to many customers at once for search and receivables lists, while
 * GetCurrentBalanceAsync applies it to one customer. Head/sub account links are checked for cycles
 * before they are saved. Recording a payment writes the payment row and a balanced journal entry
 * inside one database transaction.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class CustomerService : ICustomerService
{
    private readonly RetailPosDbContext _db;
    private readonly INumberingService _numberingService;

    public CustomerService(RetailPosDbContext db, INumberingService numberingService)
    {
        _db = db;
        _numberingService = numberingService;
    }

    public async Task<IReadOnlyList<CustomerListItemDto>> SearchAsync(string? searchText, CancellationToken ct = default)
    {
        var query = _db.Customers.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed text is wrapped in % for a contains-match, but % or _ typed by the user
            // are not escaped and so act as LIKE wildcards too.
            var pattern = $"%{searchText.Trim()}%";
            // Phone is nullable, so it is checked for null before matching, while Name and Code
            // are matched directly. Inactive customers are not filtered out here.
            query = query.Where(c =>
                EF.Functions.Like(c.Name, pattern) ||
                EF.Functions.Like(c.Code, pattern) ||
                (c.Phone != null && EF.Functions.Like(c.Phone, pattern)));
        }

        var customers = await query.OrderBy(c => c.Name).ToListAsync(ct);
        // Balances come from one batched call rather than one query per customer, and the
        // dictionary is keyed by exactly these customers, so the lookup below always finds an
        // entry.
        var balances = await GetBalancesAsync(customers, ct);

        var result = new List<CustomerListItemDto>(customers.Count);
        foreach (var c in customers)
        {
            result.Add(new CustomerListItemDto(c.Id, c.Code, c.Name, c.Phone, c.Type.ToString(), c.CreditLimit,
                balances[c.Id], c.IsActive));
        }
        return result;
    }

    /// <summary>Computes each customer's running balance in one pass over the ledger - opening balance,
    /// plus the unpaid part of completed invoices, less recorded payments and approved credit-note refunds -
    /// the same formula used by the per-customer balance.</summary>
    internal async Task<Dictionary<int, decimal>> GetBalancesAsync(IReadOnlyCollection<Customer> customers,
        CancellationToken ct)
    {
        // Every customer starts at its opening balance, so a customer with no activity keeps
        // exactly that value. Duplicate Ids in the input would make ToDictionary throw.
        var balances = customers.ToDictionary(c => c.Id, c => c.OpeningBalance);
        if (customers.Count == 0)
        {
            return balances;
        }

        // For a small result set constrain the table scans to just those customers. A larger list
        // scans whole tables and looks totals up in the result dictionary, which ignores customers
        // it wasn't handed.
        List<int>? ids = customers.Count <= 500 ? customers.Select(c => c.Id).ToList() : null;

        var invoices = _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == InvoiceStatus.Completed);
        if (ids != null)
        {
            invoices = invoices.Where(s => ids.Contains(s.CustomerId));
        }
        // Sums are grouped by customer in the database, so only one row per customer comes back
        // instead of every invoice.
        var invoiceTotals = await invoices
            .GroupBy(s => s.CustomerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                Net = g.Sum(x => x.NetTotal),
                Paid = g.Sum(x => x.AmountPaid),
                Change = g.Sum(x => x.ChangeGiven)
            })
            .ToListAsync(ct);
        foreach (var inv in invoiceTotals)
        {
            if (balances.ContainsKey(inv.CustomerId))
            {
                // Only the cash kept is set against the invoice: net 1000, paid 1200, change 200
                // adds 0, while net 1000, paid 700, change 0 adds 300. The ContainsKey check skips
                // customers outside the input when whole tables are scanned.
                balances[inv.CustomerId] += inv.Net - (inv.Paid - inv.Change);
            }
        }

        var payments = _db.CustomerPayments.AsNoTracking().AsQueryable();
        if (ids != null)
        {
            payments = payments.Where(p => ids.Contains(p.CustomerId));
        }
        var paymentTotals = await payments
            .GroupBy(p => p.CustomerId)
            .Select(g => new { CustomerId = g.Key, Total = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        foreach (var dto in paymentTotals)
        {
            if (balances.ContainsKey(dto.CustomerId))
            {
                // Each payment lowers the balance, and customers outside the input are ignored as
                // above.
                balances[dto.CustomerId] -= dto.Total;
            }
        }

        var returns = _db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == SalesReturnRefundMode.CreditNote
                     && r.ApprovalStatus == DocumentApprovalStatus.Approved);
        if (ids != null)
        {
            returns = returns.Where(r => ids.Contains(r.CustomerId));
        }
        var returnTotals = await returns
            .GroupBy(r => r.CustomerId)
            .Select(g => new { CustomerId = g.Key, Total = g.Sum(x => x.RefundAmount) })
            .ToListAsync(ct);
        foreach (var dto in returnTotals)
        {
            if (balances.ContainsKey(dto.CustomerId))
            {
                // Only approved returns refunded as a credit note reduce the balance, so other
                // refund modes leave it unchanged.
                balances[dto.CustomerId] -= dto.Total;
            }
        }

        return balances;
    }

    public async Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var c = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c == null)
        {
            return null;
        }

        // The balance uses a separate query path from the list view but the same formula, so both
        // should show the same figure.
        var currentBalance = await GetCurrentBalanceAsync(id, ct);
        return new CustomerDetailDto(c.Id, c.Code, c.Name, c.Type.ToString(), c.CustomerGroupId, c.Phone, c.Email,
            c.Address, c.City, c.CnicOrTaxNo, c.CreditLimit, c.OpeningBalance, c.LoyaltyPoints, c.DiscountPct,
            c.TaxExempt, c.IsActive, currentBalance, c.VatNumber, c.Crn, c.BuildingNumber, c.District,
            c.PostalCode, c.AdditionalNumber, c.ParentCustomerId);
    }

    /// <summary>Head/sub accounts: verifies the chosen head can't make a customer its own ancestor, walking the chain up.</summary>
    private async Task ValidateParentAsync(int? customerId, int? parentId, CancellationToken ct)
    {
        if (parentId == null)
        {
            return;
        }
        // On create customerId is null, so this check can only fire on update.
        if (parentId == customerId)
        {
            throw new InvalidOperationException("A customer cannot be its own head account.");
        }
        // The full child-to-parent map is loaded once, so the walk below runs in memory without a
        // query per step.
        var parents = await _db.Customers.AsNoTracking()
            .Where(c => c.ParentCustomerId != null)
            .Select(c => new { c.Id, Parent = c.ParentCustomerId!.Value })
            .ToDictionaryAsync(c => c.Id, c => c.Parent, ct);
        if (!await _db.Customers.AsNoTracking().AnyAsync(c => c.Id == parentId.Value, ct))
        {
            throw new InvalidOperationException("The head account no longer exists.");
        }
        // The seen set ends the walk if the existing data already holds a cycle, rather than
        // looping forever. Example: editing customer 5 with head 8, where 8's head is 3 and 3's
        // head is 5: the walk visits 3, then 5, and throws.
        var seen = new HashSet<int> { parentId.Value };
        var walk = parents.TryGetValue(parentId.Value, out var next) ? next : (int?)null;
        while (walk != null && seen.Add(walk.Value))
        {
            if (walk == customerId)
            {
                throw new InvalidOperationException("That head account is one of this customer's own sub accounts.");
            }
            walk = parents.TryGetValue(walk.Value, out var n) ? n : (int?)null;
        }
    }

    private async Task<int> CreateCoreAsync(UpsertCustomerDto dto, CancellationToken ct = default)
    {
        var autoFormat = await _numberingService.GetFormatAsync("Customer", ct);
        // An enabled numbering format takes priority even over a code the caller supplied. Without
        // one, a supplied code is used, and only a blank code falls back to AutoCodes with prefix
        // "C-". IgnoreQueryFilters passes codes of rows hidden by global filters into that
        // sequence as well.
        var code = autoFormat?.IsEnabled == true
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("Customer", ct)
            : string.IsNullOrWhiteSpace(dto.Code)
                ? await AutoCodes.NextAsync(_db.Customers.IgnoreQueryFilters().Select(c => c.Code), "C-", 5, ct)
                : dto.Code;
        // The code is obtained before the parent check, so a rejected parent still comes after any
        // number generation above.
        await ValidateParentAsync(null, dto.ParentCustomerId, ct);

        // Enum.Parse throws for a CustomerType name that isn't a CustomerAccountType member, so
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
        await _db.SaveChangesAsync(ct);
        // The Id is filled in by SaveChangesAsync, so it is read only after the save.
        return entity.Id;
    }

    public async Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default)
    {
        // The DemoMode check runs before creation and the record only after it succeeds, so a
        // failed create is not recorded.
        DemoMode.Check("Customers", 1);
        var id = await CreateCoreAsync(dto, ct);
        DemoMode.Record("Customers", 1);
        return id;
    }

    public async Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default)
    {
        // Loaded with tracking, so the property changes below are picked up by SaveChangesAsync.
        var entity = await _db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Customer {id} not found.");

        // A blank code keeps the existing one instead of clearing it.
        if (!string.IsNullOrWhiteSpace(dto.Code))
        {
            entity.Code = dto.Code;
        }
        entity.Name = dto.Name;
        entity.Type = Enum.Parse<CustomerAccountType>(dto.CustomerType);
        entity.CustomerGroupId = dto.CustomerGroupId;
        // Validation runs before the new parent is assigned, and a throw here means nothing from
        // this call is saved.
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
        entity.OpeningBalance = dto.OpeningBalance;
        entity.DiscountPct = dto.DiscountPct;
        entity.TaxExempt = dto.TaxExempt;
        entity.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct)
                     ?? throw new KeyNotFoundException($"Customer {id} not found.");
        _db.Customers.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Outstanding balance derived from the transaction ledger - not a stored column:
    /// opening balance + unpaid part of completed invoices - recorded payments - approved credit-note refunds.</summary>
    public async Task<decimal> GetCurrentBalanceAsync(int customerId, CancellationToken ct = default)
    {
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null)
        {
            // A missing customer yields 0, which callers cannot tell apart from a real zero
            // balance.
            return 0m;
        }

        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status == InvoiceStatus.Completed)
            .Select(s => new { s.NetTotal, s.AmountPaid, s.ChangeGiven })
            .ToListAsync(ct);

        // Invoice rows are fetched and summed in memory, so an empty list sums to 0.
        var invoiceTotal = invoices.Sum(i => i.NetTotal - (i.AmountPaid - i.ChangeGiven));

        // The cast to decimal? plus ?? 0m makes a customer with no payments count as zero.
        var paid = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var refunded = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                     && r.RefundMode == SalesReturnRefundMode.CreditNote
                     && r.ApprovalStatus == DocumentApprovalStatus.Approved)
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;

        return customer.OpeningBalance + invoiceTotal - paid - refunded;
    }

    /// <summary>Builds a running-balance statement of the customer's completed invoices, oldest first,
    /// closing with the balance from <see cref="GetCurrentBalanceAsync"/>.</summary>
    public async Task<CustomerLedgerDto?> GetLedgerAsync(int customerId, CancellationToken ct = default)
    {
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null)
        {
            return null;
        }

        // Rows are ordered by invoice date so the running total builds up oldest first.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status == InvoiceStatus.Completed)
            .OrderBy(s => s.InvoiceDate)
            .Select(s => new { s.InvoiceDate, s.InvoiceNo, s.NetTotal, Kept = s.AmountPaid - s.ChangeGiven })
            .ToListAsync(ct);

        var entries = new List<CustomerLedgerEntryDto>();
        var running = customer.OpeningBalance;
        foreach (var inv in invoices)
        {
            // Example: opening 100, invoice net 500 with 300 kept adds 200, so running becomes
            // 300.
            var net = inv.NetTotal - inv.Kept;
            running += net;
            entries.Add(new CustomerLedgerEntryDto(inv.InvoiceDate, inv.InvoiceNo, inv.NetTotal, inv.Kept, net, running));
        }

        // The running column covers invoices only, so the closing balance differs from the last
        // running value whenever payments or approved credit-note returns exist.
        var balance = await GetCurrentBalanceAsync(customerId, ct);
        return new CustomerLedgerDto(customer.Id, customer.Name, customer.OpeningBalance, balance, entries);
    }

    public async Task<IReadOnlyList<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default)
    {
        // Only active customers are considered, in name order, which the stable sort below keeps
        // among equal balances.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        var balances = await GetBalancesAsync(customers, ct);

        var result = new List<CustomerListItemDto>();
        foreach (var c in customers)
        {
            var balance = balances[c.Id];
            // Zero and credit (negative) balances are left out, so only customers who owe money
            // appear.
            if (balance > 0)
            {
                result.Add(new CustomerListItemDto(c.Id, c.Code, c.Name, c.Phone, c.Type.ToString(), c.CreditLimit,
                    balance, c.IsActive));
            }
        }
        return result.OrderByDescending(c => c.CurrentBalance).ToList();
    }

    public async Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string? reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null,
        int? moneyAccountId = null, CancellationToken ct = default)
    {
        // The amount is checked before any database work, so an invalid amount touches nothing.
        if (amount <= 0)
        {
            throw new InvalidOperationException("Payment amount must be greater than zero.");
        }

        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct)
                       ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // The transaction covers receipt numbering, the payment row and the journal entry. If
        // anything throws before CommitAsync, disposing it uncommitted rolls all of it back.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var autoFormat = await _numberingService.GetFormatAsync("CustomerPaymentReceipt", ct);
        string receiptNo;
        if (autoFormat?.IsEnabled == true)
        {
            receiptNo = await _numberingService.GenerateAndConsumeNextNumberAsync("CustomerPaymentReceipt", ct);
        }
        else
        {
            // The fallback number counts payments already dated in the same calendar month and
            // adds one, padded to four digits: with 41 existing, the new receipt is
            // CRV-<yyMM>-0042.
            var month = paymentDate.ToString("yyMM");
            var periodCount = await _db.CustomerPayments.CountAsync(
                p => p.PaymentDate.Year == paymentDate.Year && p.PaymentDate.Month == paymentDate.Month, ct);
            receiptNo = $"CRV-{month}-{periodCount + 1:D4}";
        }

        // PaymentMode must parse as the enum or Enum.Parse throws. A "Cash" payment never carries
        // a money account id, even if one was passed.
        var payment = new CustomerPayment
        {
            ReceiptNo = receiptNo,
            CustomerId = customerId,
            Amount = amount,
            PaymentMode = Enum.Parse<PaymentMode>(paymentMode),
            Reference = reference,
            PaymentDate = paymentDate,
            SlipNo = slipNo,
            Notes = notes,
            TerminalId = terminalId,
            MoneyAccountId = paymentMode == "Cash" ? null : moneyAccountId
        };
        _db.CustomerPayments.Add(payment);
        // The payment is saved first and the journal entry is saved afterwards, both within the
        // same open transaction.
        await _db.SaveChangesAsync(ct);

        // Debit the resolved cash or bank account and credit receivables.
        var cashOrBankAccount = await _db.ResolveMoneyAccountAsync(DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode), payment.MoneyAccountId,
            paymentMode is "Bank" or "Cheque", ct);

        // The credit side posts to the system account looked up by code "1100". Both journal lines
        // carry the same amount, so the entry balances.
        var receivableAccount = await _db.GetSystemAccountAsync("1100", ct);
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = $"JV-{receiptNo}",
            VoucherType = VoucherType.CashReceipt,
            EntryDate = paymentDate,
            Description = $"Customer payment received - {customer.Name}",
            ReferenceNo = receiptNo,
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = cashOrBankAccount.Id, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = receivableAccount.Id, DebitAmount = 0, CreditAmount = amount }
            }
        });
        await _db.SaveChangesAsync(ct);

        await transaction.CommitAsync(ct);
        // The Id returned is the payment's, not the journal entry's.
        return payment.Id;
    }

    public async Task<IReadOnlyList<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default)
    {
        // Payments are returned newest first, mapped straight to DTOs in the query. A customer
        // with no payments, or an unknown id, gets an empty list.
        return await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .OrderByDescending(p => p.PaymentDate)
            .Select(p => new CustomerPaymentDto(p.Id, p.ReceiptNo, p.Amount, p.PaymentMode.ToString(),
                p.Reference, p.PaymentDate, p.SlipNo, p.Notes))
            .ToListAsync(ct);
    }
}
