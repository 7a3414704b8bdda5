using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Money-account helpers per the dynamic-bank-account design - no hardcoded
/// "1010 is the bank" assumption anywhere in posting code.
///   1000 Cash      - one account.
///   1010 Bank head - PARENT of the real bank accounts.
///   10101..n       - the actual bank accounts, the children of 1010.
/// Every posting flow asks which account to post to (the chosen payment mode only says
/// WHICH side money went to), so an exchange / refund / expense / registration / income
/// entry journals the COMPANY'S ACTUAL chosen account, not a constant.
/// </summary>
public static class DbContextMoneyAccountExtensions
{
    /// <summary>
    /// The setting value is parsed as an int account id; a value that doesn't parse counts as no
    /// default.
    /// </summary>
    public const string DefaultBankAccountSetting = "Accounting.DefaultBankAccountId";
    public const string CashCode = "1000";
    public const string BankHeadCode = "1010";

    /// <summary>
    /// The real bank accounts - every ACTIVE child of 1010, ordered by code.
    /// </summary>
    public static async Task<List<Account>> GetBankSubAccountsAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        // Assumes the 1010 head exists; a missing head fails here rather than returning an empty
        // list.
        var head = await db.GetSystemAccountAsync(BankHeadCode, ct);
        return await db.Accounts.AsNoTracking()
            .Where(a => a.ParentAccountId == head!.Id && a.IsActive)
            .OrderBy(a => a.Code)
            .ToListAsync(ct);
    }

    /// <summary>The ids of 1010 and of every account below it at any depth - no tracking needed.</summary>
    public static async Task<List<int>> GetBankAccountIdsAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        var head = await db.GetSystemAccountAsync(BankHeadCode, ct);
        // Loads every account's id and parent in one query, then walks the tree in memory, so any
        // nesting depth costs one round trip.
        var children = await db.Accounts.AsNoTracking()
            .Select(a => new { a.Id, a.ParentAccountId })
            .ToListAsync(ct);
        var ids = new List<int> { head!.Id };
        var i = 0;
        // Breadth-first walk: ids grows while it is read, and the loop ends when no new children
        // appear. A parent cycle would never end.
        while (i < ids.Count)
        {
            ids.AddRange(children.Where(a => a.ParentAccountId == ids[i]).Select(a => a.Id));
            i++;
        }
        return ids;
    }

    public static async Task<int?> GetDefaultBankAccountIdAsync(this RetailPosDbContext db, CancellationToken ct = default)
    {
        var v = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == DefaultBankAccountSetting)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);
        // Returns null when the setting row is missing, empty or not a number.
        return int.TryParse(v, out var id) ? id : null;
    }

    /// <summary>
    /// Resolves the account a money movement is journaled against. <paramref name="mode"/>
    /// only names the SIDE (Cash/Bank) - the specific account comes from
    /// <paramref name="chosenAccountId"/> when the caller asked; without a choice and without
    /// <paramref name="legacyBank"/> it is the cash account; otherwise the configured
    /// default when it is an active sub-account, else the single existing sub-account,
    /// else plain 1010.
    /// Throws if a chosen id isn't an active sub-account of 1010 - an explicit mis-pick
    /// should be loud, silently rerouting it would defeat the whole point of asking.
    /// </summary>
    public static async Task<Account> ResolveMoneyAccountAsync(this RetailPosDbContext db, PaymentMode mode, int? chosenAccountId, bool legacyBank, CancellationToken ct = default)
    {
        if (mode == PaymentMode.Cash)
            return (await db.GetSystemAccountAsync(CashCode, ct))!;

        var head = (await db.GetSystemAccountAsync(BankHeadCode, ct))!;

        // An explicit choice overrides both the default setting and the legacy flag.
        if (chosenAccountId is { } chosen)
        {
            // Picking 1010 itself is allowed even though it is not a child.
            if (chosen == head.Id) return head;
            var acct = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == chosen, ct);
            // Only direct children pass; a deeper descendant is rejected here even though
            // GetBankAccountIdsAsync counts it as bank.
            if (acct is null || !acct.IsActive || acct.ParentAccountId != head.Id)
                throw new InvalidOperationException("The chosen bank account is not an active sub-account of Bank Account (1010) in the Chart of Accounts.");
            return acct;
        }

        // A bank-side mode without a choice and without the legacy flag still posts to cash.
        if (!legacyBank) return (await db.GetSystemAccountAsync(CashCode, ct))!;

        var subAccounts = await db.GetBankSubAccountsAsync(ct);
        var defaultId = await db.GetDefaultBankAccountIdAsync(ct);
        // A default that points at an inactive or non-child account is ignored and falls through.
        if (defaultId is { } id)
        {
            var byDefault = subAccounts.FirstOrDefault(a => a.Id == id);
            if (byDefault is not null) return byDefault;
        }
        // With zero or several sub-accounts and no usable default, posts to the head, e.g. two
        // banks and no default give 1010.
        return subAccounts.Count == 1 ? subAccounts[0] : head;
    }

    /// <summary>
    /// Unknown or empty text silently becomes Cash.
    /// </summary>
    public static PaymentMode ParsePaymentMode(string mode)
        => Enum.TryParse<PaymentMode>(mode, out var result) ? result : PaymentMode.Cash;
}
