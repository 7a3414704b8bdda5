/*
 * Works out, for each customer, each supplier and for opening stock, how far the entered opening
 * amount differs from what earlier OB- opening-balance vouchers already carry on accounts 1100,
 * 2000 and 1200, and posts only that difference through PostOpeningBalanceChangeAsync.
 * RunOnceAsync writes its setting row only after RunAsync returns, so a failed run leaves no
 * marker and can be retried. RunAsync reads the existing OB lines once, before posting, so
 * vouchers posted during the run are not counted in its later sums.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Posts the opening balances that were entered before the books existed.
///
/// This posts, once, for the current database:
///   • customer opening balance  → an OB-* voucher against Accounts receivable
///   • supplier opening balance  → an OB-* voucher against Accounts payable
///   • opening stock (ledger)    → minus what the OB vouchers already carry
///     on the Inventory account
/// </summary>
public static class OpeningBalanceBackfill
{
    /// <summary>
    /// Only the key's presence marks the backfill as done; the value records the local completion
    /// time.
    /// </summary>
    public const string DoneSetting = "Books.OpeningBalanceBackfill.v1";

    public static async Task RunOnceAsync(RetailPosDbContext db, CancellationToken ct = default)
    {
        if (await db.SystemSettings.AnyAsync(s => s.Key == DoneSetting, ct)) return;

        await RunAsync(db, ct);

        db.SystemSettings.Add(new SystemSetting
        {
            Key = DoneSetting,
            Value = DateTime.Now.ToString("O")
        });
        // The marker is saved after posting, so an exception in RunAsync leaves it unwritten.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Runs the backfill and returns how many vouchers were posted.</summary>
    public static async Task<int> RunAsync(RetailPosDbContext db, CancellationToken ct = default)
    {
        int posted = 0;
        var lines = await db.JournalEntryLines
            .AsNoTracking()
            .Where(l => l.JournalEntry.VoucherType == VoucherType.OpeningBalance
                     && l.JournalEntry.VoucherNo.StartsWith("OB-"))
            .Select(l => new { l.JournalEntry.VoucherNo, l.Account.Code, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        // Net debit of the earlier lines on one account whose voucher number starts with the
        // prefix; the callers' trailing dash stops customer 1 from matching vouchers of customer
        // 12.
        decimal Prior(string prefix, string code) =>
            lines.Where(l => l.Code == code && l.VoucherNo.StartsWith(prefix, StringComparison.Ordinal))
                 .Sum(l => l.DebitAmount - l.CreditAmount);

        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.OpeningBalance != 0)
            .Select(c => new { c.Id, c.Code, c.Name, c.OpeningBalance })
            .ToListAsync(ct);
        foreach (var c in customers)
        {
            // Receivables sit on the debit side: an opening of 500 with 300 already debited leaves
            // a delta of 200.
            var delta = c.OpeningBalance - Prior($"OB-C{c.Id}-", "1100");
            // Differences under half a cent round to zero and post nothing.
            if (Math.Round(delta, 2) == 0) continue;
            await db.PostOpeningBalanceChangeAsync($"OB-C{c.Id}", "Opening balance - " + c.Name,
                "OPEN-" + c.Code, "1100", delta, ct);
            posted++;
        }

        var suppliers = await db.Suppliers.AsNoTracking()
            .Where(s => s.OpeningBalance != 0)
            .Select(s => new { s.Id, s.Code, s.Name, s.OpeningBalance })
            .ToListAsync(ct);
        foreach (var s in suppliers)
        {
            // Payables sit on the credit side, so Prior is negative: 500 + (-300) gives 200, which
            // is negated before posting, the mirror of the customer case.
            var delta = s.OpeningBalance + Prior($"OB-S{s.Id}-", "2000");
            if (Math.Round(delta, 2) == 0) continue;
            await db.PostOpeningBalanceChangeAsync($"OB-S{s.Id}", "Opening balance - " + s.Name,
                "OPEN-" + s.Code, "2000", -delta, ct);
            posted++;
        }

        var stock = await db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.ReferenceType == StockReferenceType.OpeningBalance)
            .Select(e => new { e.QuantityChangeBaseUnit, e.UnitCostAtTransaction })
            .ToListAsync(ct);
        // Opening stock value is quantity times unit cost over the opening-balance ledger entries,
        // e.g. 10 units at 4.50 gives 45.
        var stockOpening = stock.Sum(e => e.QuantityChangeBaseUnit * e.UnitCostAtTransaction);
        // Unlike Prior, this counts 1200 lines from every OB voucher, including customer and
        // supplier ones.
        var stockPosted = lines.Where(l => l.Code == "1200").Sum(l => l.DebitAmount - l.CreditAmount);
        var stockDelta = Math.Round(stockOpening - stockPosted, 2);
        if (stockDelta != 0)
        {
            await db.PostOpeningBalanceChangeAsync("OB-STK-BACKFILL", "Opening stock not yet in the books",
                "OPENING-STOCK", "1200", stockDelta, ct);
            posted++;
        }

        return posted;
    }
}
