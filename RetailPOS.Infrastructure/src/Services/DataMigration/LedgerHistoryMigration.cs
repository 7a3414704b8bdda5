/*
 * A migration module for historical ledger lines. Export reads the stored entries in an optional
 * date range, ordered by date then id, in the column order below. Analysis checks each sheet row
 * into a plan item, and running an item adds that one entry under the batch number made during
 * analysis. AnalyzeAsync must therefore run before any item executes. The module is marked
 * historical and date-filtered, and it never updates existing rows.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Old customer and supplier ledger lines kept as HISTORY only, like the invoice history: they do
/// not change balances or post to the accounts (the opening balances do that). Each row is one
/// line; the batch can be deleted as a whole from the history screen.
/// </summary>
internal sealed class LedgerHistoryMigration : MigrationModule
{
    public LedgerHistoryMigration(MigrationServices s) : base(s) { }

    public override string Key => "ledger";
    public override int Order => 10;
    public override string Title => "Ledger Lines (history)";
    public override string Description =>
        "Old customer and supplier ledger lines from the previous software, one row per line. Kept as "
        + "history only: they do not change balances or the accounts - the opening balances do that.";
    public override bool IsHistorical => true;
    public override bool HasDateFilter => true;
    public override bool SupportsUpdate => false;

    /// <summary>
    /// The second value marks the column as required. Aliases let headers such as "Dr" or "Voucher
    /// Date" match, with case and spaces ignored.
    /// </summary>
    public override IReadOnlyList<MigrationColumn> Columns { get; } =
    [
        new("PartyType", true, "Customer or Supplier.", ["Party Type", "Type", "Account Type"]),
        new("PartyCode", false, "The party's code in the previous software.", ["Party Code", "Account Code", "Code"]),
        new("PartyName", true, "The party's name.", ["Party Name", "Account Name", "Name", "Party"]),
        new("Date", true, "The line's date.", ["Entry Date", "EntryDate", "Voucher Date", "Txn Date"]),
        new("Reference", false, "Voucher or invoice number.", ["Ref", "Voucher No", "VoucherNo", "Doc No", "Invoice No"]),
        new("Description", false, "Free text.", ["Narration", "Details", "Particulars", "Remarks"]),
        new("Debit", false, "Debit amount.", ["Dr", "Debit Amount"]),
        new("Credit", false, "Credit amount.", ["Cr", "Credit Amount"]),
    ];

    /// <summary>
    /// Sample values follow the column order above.
    /// </summary>
    public override IReadOnlyList<object[]> SampleRows { get; } =
    [
        new object[] { "Customer", "C-001", "Ahmad Traders", new DateTime(2025, 6, 30), "INV-1001", "Sale on credit", 1125m, 0m },
        new object[] { "Customer", "C-001", "Ahmad Traders", new DateTime(2025, 7, 5), "RCV-77", "Cash received", 0m, 1000m },
    ];

    public override async Task<IReadOnlyList<object[]>> ExportAsync(DateTime? from, DateTime? to, CancellationToken ct)
    {
        // The end date counts as a whole day: a to-date of 30 Jun reads up to, not including, 1
        // Jul 00:00. The from-date is used as given, time included.
        var end = to?.Date.AddDays(1);
        var rows = await Db.Set<HistoricalLedgerEntry>().AsNoTracking()
            .Where(e => from == null || e.EntryDate >= from)
            .Where(e => end == null || e.EntryDate < end)
            .OrderBy(e => e.EntryDate).ThenBy(e => e.Id)
            .ToListAsync(ct);
        // Null code, reference and description are exported as empty strings.
        return rows.Select(e => new object[]
            { e.PartyType, e.PartyCode ?? "", e.PartyName, e.EntryDate, e.Reference ?? "", e.Description ?? "", e.Debit, e.Credit })
            .ToList();
    }

    public override Task<List<MigrationPlanItem>> AnalyzeAsync(MigrationTable table, MigrationOptionsDto options, CancellationToken ct)
    {
        // A new batch number is made for each analysis, and every item's action reads it when it
        // runs.
        BatchNo = NewBatchNo("HL");
        var plan = new List<MigrationPlanItem>();
        foreach (var row in table.Rows)
        {
            var p = new RowProblems();
            var type = row.Text("PartyType");
            // Only the first letter is checked, so "cust" → Customer and "S" → Supplier. A blank
            // value matches neither and gives null.
            var partyType = type.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? "Customer"
                : type.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? "Supplier" : null;
            // An unrecognised type is still stored on the entry exactly as typed, alongside the
            // error.
            if (partyType is null) p.Error($"PartyType \"{type}\" should be Customer or Supplier.");
            var name = row.Text("PartyName");
            if (name.Length == 0) p.Error("PartyName is required.");
            // Date already records an error for a value that will not parse. The required error
            // below is added only for a blank cell, so a bad date is reported once.
            var date = row.Date("Date", p);
            if (date is null && !row.Has("Date")) p.Error("Date is required.");
            // Blank amounts count as 0. Negative amounts are refused by Dec's defaults. Both zero
            // only warns.
            var debit = row.Dec("Debit", p) ?? 0m;
            var credit = row.Dec("Credit", p) ?? 0m;
            if (debit == 0m && credit == 0m) p.Warn("Both Debit and Credit are zero.");

            // The entry is built even when the row has errors. A missing date is stored as the
            // default DateTime.
            var entry = new HistoricalLedgerEntry
            {
                PartyType = partyType ?? type,
                PartyCode = row.Opt("PartyCode"),
                PartyName = name,
                EntryDate = date ?? default,
                Reference = row.Opt("Reference"),
                Description = row.Opt("Description"),
                Debit = debit,
                Credit = credit,
            };
            // The plan item's key is the reference, or the party name when there is no reference.
            var key = row.Opt("Reference") ?? name;
            plan.Add(Item(row.Number, key, $"{entry.PartyType} {name} {date:yyyy-MM-dd}", p, false, async c =>
            {
                // The batch number is stamped when the item runs, and each item saves its own
                // entry.
                entry.ImportBatchNo = BatchNo!;
                Db.Set<HistoricalLedgerEntry>().Add(entry);
                await Db.SaveChangesAsync(c);
            }));
        }
        // The analysis does no awaiting, so the plan is returned as an already completed task.
        return Task.FromResult(plan);
    }
}
