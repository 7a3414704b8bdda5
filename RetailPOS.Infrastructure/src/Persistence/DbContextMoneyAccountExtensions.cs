using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Cash / bank account resolution for money postings, so a bank posting lands in the right bank sub-account and
/// legacy callers keep the single default-bank behaviour.
/// </summary>
public static class DbContextMoneyAccountExtensions
{
    public const string DefaultBankAccountSetting = "Accounting.DefaultBankAccountId";
    public const string CashCode = "1000";
    public const string BankHeadCode = "1010";

    /// <summary>Active sub-accounts (by code) under the seeded Bank Account head (1010).</summary>
    public static async Task<List<Account>> GetBankSubAccountsAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        var head = await db.GetSystemAccountAsync(BankHeadCode, ct);
        return await db.Accounts.AsNoTracking()
            .Where(a => a.ParentAccountId == head.Id && a.IsActive)
            .OrderBy(a => a.Code)
            .ToListAsync(ct);
    }

    /// <summary>Ids of the Bank head (1010) and every account beneath it, at any depth.</summary>
    public static async Task<List<int>> GetBankAccountIdsAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        var bankHead = await db.GetSystemAccountAsync(BankHeadCode, ct);
        var simple = await db.Accounts.AsNoTracking().Select(a => new { a.Id, a.ParentAccountId }).ToListAsync(ct);

        // This is a breadth-first walk over an in-memory copy of all accounts. Because ids grows
        // while the loop runs, an index loop is used rather than foreach. E.g. head 5 with
        // children 7 and 8, and 9 under 7, gives [5, 7, 8, 9].
        var ids = new List<int> { bankHead.Id };
        for (var i = 0; i < ids.Count; i++)
        {
            var current = ids[i];
            ids.AddRange(simple.Where(a => a.ParentAccountId == current).Select(a => a.Id));
        }

        return ids;
    }

    /// <summary>The configured default bank account id, or null when unset.</summary>
    public static async Task<int?> GetDefaultBankAccountIdAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        var text = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == DefaultBankAccountSetting)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);

        // A missing row and a non-numeric value both yield null.
        return int.TryParse(text, out var id) ? id : null;
    }

    /// <summary>
    /// Resolves a validated money-in account.
    /// <para>
    /// • <c>PaymentMode.Cash</c> → the seeded Cash In Hand account (1000).<br/>
    /// • A chosen id must be the Bank head or an active direct sub-account of it.<br/>
    /// • No chosen id (and <paramref name="legacyBank"/> false) → Cash In Hand, matching the old Cash default.<br/>
    /// • <paramref name="legacyBank"/> true → default bank setting, else the single active sub-account, else the Bank head.
    /// </para>
    /// </summary>
    public static async Task<Account> ResolveMoneyAccountAsync(
        this RetailPosDbContext db, PaymentMode mode, int? chosenAccountId, bool legacyBank, CancellationToken ct = default)
    {
        // Cash ignores chosenAccountId and legacyBank entirely.
        if (mode == PaymentMode.Cash)
            return await db.GetSystemAccountAsync(CashCode, ct);

        var bankHead = await db.GetSystemAccountAsync(BankHeadCode, ct);

        if (chosenAccountId is { } chosen)
        {
            // The head itself is accepted without an IsActive check.
            if (chosen == bankHead.Id) return bankHead;
            var acct = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == chosen, ct);
            // Only direct children qualify, so deeper descendants of the head throw here.
            if (acct is { IsActive: true } && acct.ParentAccountId == bankHead.Id) return acct;
            throw new InvalidOperationException("The chosen bank account is not an active sub-account of Bank Account (1010) in the Chart of Accounts.");
        }

        if (!legacyBank)
            return await db.GetSystemAccountAsync(CashCode, ct);

        var subAccounts = await db.GetBankSubAccountsAsync(ct);
        if (await db.GetDefaultBankAccountIdAsync(ct) is { } defaultId)
        {
            // A default that is inactive or no longer directly under the head is ignored, and
            // resolution falls through.
            var configured = subAccounts.FirstOrDefault(a => a.Id == defaultId);
            if (configured is not null) return configured;
        }
        // With zero or several sub-accounts and no usable default, the posting goes to the head.
        return subAccounts.Count == 1 ? subAccounts[0] : bankHead;
    }

    /// <summary>
    /// Unrecognised or null text falls back to Cash, and matching is case-sensitive.
    /// </summary>
    public static PaymentMode ParsePaymentMode(string mode)
        => Enum.TryParse<PaymentMode>(mode, out var parsed) ? parsed : PaymentMode.Cash;
}
