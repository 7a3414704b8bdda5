using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// The books as the services post to them: system accounts found by code (created on first use),
/// the edit and delete rules, and the journal vouchers that documents write, rewrite and remove.
/// </summary>
public static class DbContextJournalExtensions
{
    public const string OpeningEquityCode = "3000";
    public const string InventoryCode = "1200";
    public const string StockAdjustmentCode = "5000";
    public const string OutputTaxCode = "2110";
    public const string InputTaxCode = "1310";

    // The names of the system accounts that the chart of accounts seed does not hold; the
    // services post to them by code.
    private static readonly Dictionary<string, string> SystemAccountNames = new()
    {
        ["1000"] = "Cash in Hand",
        ["1010"] = "Bank Account",
        ["1100"] = "Accounts Receivable",
        ["1150"] = "Attendant Cash Receivable",
        ["1200"] = "Inventory",
        ["2000"] = "Accounts Payable",
        ["2310"] = "Coupons Outstanding",
        ["3000"] = "Owner's Equity",
        ["4000"] = "Sales Revenue",
        ["4910"] = "Cash Over",
        ["4920"] = "Late Fees",
        ["5000"] = "Cost of Goods Sold",
        ["5100"] = "General Expenses",
        ["5200"] = "Salaries & Wages",
        ["5310"] = "Doctor Share",
        ["5320"] = "Staff Wages",
        ["5330"] = "Outside Services",
        ["5390"] = "Fuel Loss / Gain",
        ["5391"] = "Dip Loss",
        ["5393"] = "Card Charges",
        ["5395"] = "Discounts Allowed",
        ["5397"] = "Cash Short & Over",
    };

    private static string TaxWord => AppBrand.IsArabian ? "VAT" : "Sales Tax";

    private static string NameFor(string code) => code switch
    {
        OutputTaxCode => TaxWord + " Payable",
        InputTaxCode => "Input " + TaxWord,
        _ => SystemAccountNames.GetValueOrDefault(code, "Account " + code),
    };

    // The leading digit of a code gives its type: 1 assets, 2 liabilities, 3 equity, 4 revenue,
    // 5 expenses.
    private static AccountType TypeFor(string code) => code.FirstOrDefault() switch
    {
        '1' => AccountType.Asset,
        '2' => AccountType.Liability,
        '3' => AccountType.Equity,
        '4' => AccountType.Revenue,
        _ => AccountType.Expense,
    };

    /// <summary>
    /// The account with the given code. A system account the database does not hold yet is
    /// created and saved, so every posting finds its account.
    /// </summary>
    public static async Task<Account> GetSystemAccountAsync(this RetailPosDbContext db, string code, CancellationToken ct = default)
    {
        var account = db.Accounts.Local.FirstOrDefault(a => a.Code == code)
            ?? await db.Accounts.FirstOrDefaultAsync(a => a.Code == code, ct);
        if (account is not null) return account;

        account = new Account { Code = code, Name = NameFor(code), AccountType = TypeFor(code), IsSystemAccount = true };
        db.Accounts.Add(account);
        await db.SaveChangesAsync(ct);
        return account;
    }

    /// <summary>Throws when the edit and delete rules of the area refuse a change to a document of that date.</summary>
    public static async Task EnsureCanChangeAsync(this RetailPosDbContext db, string areaCode, DateTime documentDate, CancellationToken ct = default)
    {
        var area = EditRules.Find(areaCode);
        var lockKey = EditRules.LockKey(areaCode);
        var daysKey = EditRules.DaysKey(areaCode);
        var values = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == lockKey || s.Key == daysKey)
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);
        var refusal = EditRules.Refusal(area,
            EditRules.IsLocked(values.FirstOrDefault(v => v.Key == lockKey)?.Value),
            EditRules.Days(values.FirstOrDefault(v => v.Key == daysKey)?.Value),
            documentDate, DateTime.Today);
        if (refusal is not null) throw new InvalidOperationException(refusal);
    }

    /// <summary>The journal voucher with that number, with its lines, or null.</summary>
    public static Task<JournalEntry?> FindJournalAsync(this RetailPosDbContext db, string voucherNo, CancellationToken ct = default)
        => db.JournalEntries.Include(j => j.Lines).FirstOrDefaultAsync(j => j.VoucherNo == voucherNo, ct);

    /// <summary>Marks a voucher and its lines for removal; a missing voucher is nothing to remove.</summary>
    public static void RemoveJournal(this RetailPosDbContext db, JournalEntry? entry)
    {
        if (entry is null) return;
        db.JournalEntryLines.RemoveRange(entry.Lines);
        db.JournalEntries.Remove(entry);
    }

    /// <summary>Gives a voucher a new date, description and lines, keeping its number.</summary>
    public static void RewriteJournal(this RetailPosDbContext db, JournalEntry entry, DateTime entryDate,
        string? description, IEnumerable<JournalEntryLine> lines)
    {
        db.JournalEntryLines.RemoveRange(entry.Lines);
        entry.EntryDate = entryDate;
        entry.Description = description;
        entry.Lines = lines.ToList();
    }

    /// <summary>
    /// Posts a change of an opening balance as its own voucher, numbered after the prefix
    /// (OB-C12-1, OB-C12-2, ...): a positive change debits the account, a negative one credits it,
    /// against owner's equity. A change that rounds to nothing posts nothing.
    /// </summary>
    public static async Task PostOpeningBalanceChangeAsync(this RetailPosDbContext db, string voucherPrefix,
        string description, string? referenceNo, string accountCode, decimal change, CancellationToken ct = default)
    {
        if (Math.Round(change, 2) == 0) return;
        var count = await db.JournalEntries.IgnoreQueryFilters()
            .CountAsync(j => j.VoucherNo.StartsWith(voucherPrefix + "-"), ct);
        await PostAsync(db, $"{voucherPrefix}-{count + 1}", VoucherType.OpeningBalance, DateTime.Today,
            description, referenceNo, accountCode, OpeningEquityCode, change, ct);
    }

    /// <summary>
    /// Posts a change of stock value: a rise debits inventory, a fall credits it, against owner's
    /// equity for opening stock and against cost of goods sold otherwise.
    /// </summary>
    public static async Task PostStockValueChangeAsync(this RetailPosDbContext db, string voucherNo, DateTime entryDate,
        string description, decimal change, bool isOpeningStock = false, CancellationToken ct = default)
    {
        if (Math.Round(change, 2) == 0) return;
        await PostAsync(db, voucherNo, isOpeningStock ? VoucherType.OpeningBalance : VoucherType.Journal, entryDate,
            description, null, InventoryCode, isOpeningStock ? OpeningEquityCode : StockAdjustmentCode, change, ct);
    }

    /// <summary>Names the tax accounts the way the running brand speaks of the tax (VAT or sales tax).</summary>
    public static async Task RenameTaxAccountsForBrandAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        var accounts = await db.Accounts
            .Where(a => a.IsSystemAccount && (a.Code == OutputTaxCode || a.Code == InputTaxCode))
            .ToListAsync(ct);
        foreach (var account in accounts)
            account.Name = NameFor(account.Code);
        if (db.ChangeTracker.HasChanges()) await db.SaveChangesAsync(ct);
    }

    private static async Task PostAsync(RetailPosDbContext db, string voucherNo, VoucherType type, DateTime entryDate,
        string description, string? referenceNo, string debitCode, string creditCode, decimal amount, CancellationToken ct)
    {
        var debit = await db.GetSystemAccountAsync(debitCode, ct);
        var credit = await db.GetSystemAccountAsync(creditCode, ct);
        var magnitude = Math.Abs(amount);
        // A negative amount swaps the sides.
        if (amount < 0) (debit, credit) = (credit, debit);
        db.JournalEntries.Add(new JournalEntry
        {
            VoucherType = type,
            VoucherNo = voucherNo,
            EntryDate = entryDate,
            Description = description,
            ReferenceNo = referenceNo,
            Lines =
            {
                new JournalEntryLine { AccountId = debit.Id, DebitAmount = magnitude, CreditAmount = 0m },
                new JournalEntryLine { AccountId = credit.Id, DebitAmount = 0m, CreditAmount = magnitude },
            },
        });
        await db.SaveChangesAsync(ct);
    }
}
