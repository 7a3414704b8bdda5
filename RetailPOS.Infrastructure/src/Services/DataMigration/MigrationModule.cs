using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// One importable thing - customers, items, an opening balance ... A module
/// knows its own sheet and its own entity: it analyzes the rows of its sheet
/// into plan items and exports its existing data in the same columns.
/// </summary>
internal abstract class MigrationModule
{
    protected readonly MigrationServices S;
    protected MigrationModule(MigrationServices services) => S = services;

    protected RetailPosDbContext Db => S.Db;

    /// <summary>The module's key.</summary>
    public abstract string Key { get; }

    /// <summary>Where the sheet goes in the workbook.</summary>
    public abstract int Order { get; }

    /// <summary>The module's name in the UI.</summary>
    public abstract string Title { get; }

    /// <summary>One line on what it takes to migrate this data.</summary>
    public abstract string Description { get; }

    /// <summary>The spreadsheet columns, in the sheet's column order.</summary>
    public abstract IReadOnlyList<MigrationColumn> Columns { get; }

    /// <summary>The rows the template sheet starts with.</summary>
    public abstract IReadOnlyList<object[]> SampleRows { get; }

    /// <summary>Turns the sheet's rows into plan items: what each row will do, or why it can't.</summary>
    public abstract Task<List<MigrationPlanItem>> AnalyzeAsync(
        MigrationTable table, MigrationOptionsDto options, CancellationToken ct);

    /// <summary>The module's existing data as sheet rows, optionally limited to a period.</summary>
    public abstract Task<IReadOnlyList<object[]>> ExportAsync(
        DateTime? from, DateTime? to, CancellationToken ct);

    /// <summary>True unless the module is create-only (opening balances: once a balance is on the books there is nothing to update it to).</summary>
    public virtual bool SupportsUpdate => true;

    /// <summary>Opening balances against a brand-new party are allowed - but only behind this admission.</summary>
    public virtual string? AllowUnmatchedLabel => null;

    /// <summary>A sales history imports paid: no outstanding balance passes through its invoices.</summary>
    public virtual bool IsHistorical => false;

    /// <summary>True when the Period filter applies to this module (it has a date column).</summary>
    public virtual bool HasDateFilter => false;

    /// <summary>The matching demo module name when it differs from Key.</summary>
    public virtual string? DemoModule => null;

    /// <summary>The module saves through a bulk path (opening balances), so planning writes nothing.</summary>
    public virtual bool ApplyInBulk => false;

    /// <summary>Batch number stamped on everything the module creates; opening balances are reversed as a batch.</summary>
    public string? BatchNo { get; protected set; }

    /// <summary>A last step once the apply has gone through.</summary>
    public virtual Task FinishAsync(MigrationOptionsDto options, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Errors outweigh warnings: an error row carries no apply action and puts its warnings after
    /// the errors. A row with neither problem reports "OK".
    /// </summary>
    protected static MigrationPlanItem Item(
        int row, string key, string description, RowProblems p, bool isUpdate,
        Func<CancellationToken, Task> apply, int applyOrder = 0) =>
        p.Errors.Count > 0
            ? new MigrationPlanItem(row, MigrationRowStatus.Error, key, description,
                string.Join(" ", p.Errors.Concat(p.Warnings)), null, false, 0)
            : p.Warnings.Count > 0
                ? new MigrationPlanItem(row, MigrationRowStatus.Warning, key, description,
                    string.Join(" ", p.Warnings), apply, isUpdate, applyOrder)
                : new MigrationPlanItem(row, MigrationRowStatus.Ready, key, description, "OK", apply, isUpdate, applyOrder);

    /// <summary>
    /// A skipped row carries no apply action, so applying passes over it.
    /// </summary>
    protected static MigrationPlanItem Skip(int row, string key, string description, string message) =>
        new(row, MigrationRowStatus.Skip, key, description, message, null, false, 0);

    /// <summary>A column with its aliases written out one after another.</summary>
    protected static MigrationColumn Col(string name, bool required, string description, params string[] aliases) =>
        new(name, required, description, aliases.Length == 0 ? null : aliases);

    /// <summary>Keeps a value within the column's maximum length in the database, and says when it is too long.</summary>
    protected void CheckLength<T>(string column, string property, string? value, RowProblems p)
    {
        // A null value has no length to check; whether it is required is checked elsewhere.
        if (value is null) return;
        // The limit comes from the EF model, so it follows the configured column length.
        // Properties with no max length, or not in the model, are never checked.
        int? max = Db.Model.FindEntityType(typeof(T))?.FindProperty(property)?.GetMaxLength();
        if (max is { } limit && value.Length > limit)
            p.Error($"{column} is longer than the {limit} characters allowed.");
    }

    /// <summary>
    /// The closed accounting periods keyed (year, month), so a whole migration
    /// reads them once and checks a date with a set lookup.
    /// </summary>
    protected async Task<HashSet<(int Year, int Month)>> ClosedPeriodsAsync(CancellationToken ct) =>
        (await Db.AccountingPeriods.AsNoTracking().Where(x => x.IsClosed)
            .Select(x => new { x.Year, x.Month }).ToListAsync(ct))
        .Select(x => (x.Year, x.Month)).ToHashSet();

    protected static void CheckPeriodOpen(
        HashSet<(int Year, int Month)> closed, DateTime date, RowProblems p)
    {
        // Only the year and month are checked, so any day in a closed month is refused.
        if (closed.Contains((date.Year, date.Month)))
            p.Error($"{date:MMMM yyyy} is closed for accounting entries. Reopen the period first, or use a date in an open period.");
    }

    /// <summary>
    /// Import numbers are kept (INVOICE-1001 stays INVOICE-1001): when the stored
    /// record's Code differs from the code the sheet carries, the stored Code is
    /// set to the sheet's. A blank sheet code changes nothing.
    /// </summary>
    protected async Task KeepCodeAsync<T>(int id, string? code, CancellationToken ct)
        where T : BaseEntity
    {
        // A blank code leaves the generated code in place.
        if (string.IsNullOrWhiteSpace(code)) return;
        // FirstAsync throws when the id is missing, since the record is expected to have just been
        // saved.
        var entity = await Db.Set<T>().FirstAsync(e => e.Id == id, ct);
        // Code is read through the change tracker because BaseEntity does not expose it; every T
        // must map a string property named Code.
        var stored = (string)Db.Entry(entity).Property("Code").CurrentValue!;
        // Ordinal comparison: a change in case alone still rewrites the stored code.
        if (string.Equals(stored, code, StringComparison.Ordinal)) return;
        Db.Entry(entity).Property("Code").CurrentValue = code;
        await Db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Imports put codes into the numbering sequences, so a sequence is pushed up
    /// to just past the highest number the imported codes hold, and the next
    /// generated number clears what was imported. Only sequences that never reset
    /// are moved, and a sequence only ever moves up, never back.
    /// </summary>
    protected async Task BumpNumberingAsync(
        string entityType, IEnumerable<string> codes, CancellationToken ct)
    {
        var sequence = await Db.NumberingSequences.FirstOrDefaultAsync(
            x => x.EntityType == entityType, ct);
        // Sequences that reset per period are left alone, as is an entity type with no sequence.
        if (sequence is null || sequence.ResetPeriod != NumberingResetPeriod.Never) return;

        // A null prefix or suffix counts as empty, so StartsWith and EndsWith match every code.
        var prefix = sequence.Prefix ?? string.Empty;
        var suffix = sequence.Suffix ?? string.Empty;
        var highest = 0;
        foreach (var code in codes)
        {
            // Codes no longer than prefix plus suffix have no number between them; this also keeps
            // the Substring length from going negative.
            if (code.Length <= prefix.Length + suffix.Length) continue;
            if (!code.StartsWith(prefix, StringComparison.Ordinal) ||
                !code.EndsWith(suffix, StringComparison.Ordinal)) continue;
            var middle = code.Substring(prefix.Length,
                code.Length - suffix.Length - prefix.Length);
            // A middle that doesn't parse as an int (letters, or too large) is passed over, so it
            // never moves the sequence.
            if (int.TryParse(middle, out var n) && n > highest) highest = n;
        }
        // Moves only when an imported number has reached the next one. With NextSequence 1005 and
        // codes up to INVOICE-1010, the next becomes 1011; with codes up to 1003 it stays at 1005.
        if (highest < sequence.NextSequence) return;
        sequence.NextSequence = highest + 1;
        await Db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An opening balance enters the books against Owner's Equity in the same
    /// journal: a positive amount debits the party account and credits equity,
    /// a negative amount goes the other way.
    /// </summary>
    protected async Task PostOpeningEntryAsync(
        string voucherNo, DateTime date, string description, string? reference,
        string accountCode, decimal debitAmount, CancellationToken ct)
    {
        // A zero amount posts nothing, so no empty journal with zero lines is written.
        if (debitAmount == 0) return;

        var party = await Db.GetSystemAccountAsync(accountCode, ct);
        // The equity account is looked up by its fixed code 3000, and the import stops without it.
        var equity = await Db.Accounts.FirstOrDefaultAsync(a => a.Code == "3000", ct)
            ?? throw new InvalidOperationException("Owner's Equity (3000) is needed to post the opening balance against.");

        // Lines carry positive amounts only; the sign picks the side. For example, -250 credits
        // the party 250 and debits equity 250.
        var amount = Math.Abs(debitAmount);
        Db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = voucherNo,
            VoucherType = VoucherType.Journal,
            EntryDate = date,
            Description = description,
            ReferenceNo = reference,
            Lines =
            [
                new JournalEntryLine
                {
                    AccountId = party.Id,
                    DebitAmount = debitAmount > 0 ? amount : 0,
                    CreditAmount = debitAmount > 0 ? 0 : amount
                },
                new JournalEntryLine
                {
                    AccountId = equity.Id,
                    DebitAmount = debitAmount > 0 ? 0 : amount,
                    CreditAmount = debitAmount > 0 ? amount : 0
                }
            ]
        });
        // Each entry is saved on its own, so a failure later on leaves the earlier entries posted.
        await Db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Numbers go to the second in local time, so two batches with one prefix started in the same
    /// second share a number.
    /// </summary>
    protected static string NewBatchNo(string prefix) =>
        $"{prefix}-{DateTime.Now:yyMMddHHmmss}";
}

/// <summary>
/// The customers/suppliers an import may attach to: matched by the CODE the
/// sheet carries when there is one, by name otherwise. A blank sheet code
/// falls back to the name, and a name shared by more than one master needs the code.
/// </summary>
internal sealed class MasterIndex<T> where T : class
{
    private readonly Dictionary<string, T> _byCode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<T>> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whitespace-collapsed and trimmed, so a double space is not a miss.</summary>
    public static string Clean(string? s) =>
        string.Join(' ', (s ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public void Add(string? code, string name, T item)
    {
        // A later master with the same code replaces the earlier one, so the last one added wins
        // on a code clash.
        if (!string.IsNullOrWhiteSpace(code)) _byCode[code!.Trim()] = item;
        var key = Clean(name);
        // A blank name is indexed by code only, so it can never be found by name.
        if (key.Length == 0) return;
        // Names keep every master added under them, so Find can see when a name is shared.
        if (!_byName.TryGetValue(key, out var list)) _byName[key] = list = [];
        list.Add(item);
    }

    /// <summary>
    /// Codes are trimmed and compared ignoring case, the same way Add stored them.
    /// </summary>
    public T? ByCode(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : _byCode.GetValueOrDefault(code.Trim());

    public IReadOnlyList<T> ByName(string? name) =>
        _byName.TryGetValue(Clean(name), out var list) ? list : Array.Empty<T>();

    /// <summary>
    /// Finds the master for a transaction row, or null. A code that is found
    /// wins; otherwise the name must match exactly one record.
    /// </summary>
    public T? Find(string label, string? code, string? name, RowProblems p, bool nameMustAgree = true)
    {
        // A code that is given but not found drops to the name match below, rather than failing
        // the row outright.
        if (!string.IsNullOrWhiteSpace(code) && ByCode(code) is { } byCode)
            return byCode;

        var matches = ByName(name);
        // An ambiguous name is an error even when a code was given, since that code matched
        // nothing.
        if (matches.Count > 1)
        {
            p.Error($"{label} \"{Clean(name)}\": {matches.Count} records have this name - put the code in the sheet.");
            return null;
        }
        if (matches.Count == 1)
        {
            // The row still imports, but it says that its code was ignored in favour of the name.
            if (!string.IsNullOrWhiteSpace(code))
                p.Warn($"{label} code \"{code}\" was not found - matched by the name \"{Clean(name)}\".");
            return matches[0];
        }
        // No match returns null with no error; the caller decides whether an unmatched party is
        // allowed.
        return null;
    }
}

/// <summary>A template column: what the sheet calls it and what it means.</summary>
internal sealed record MigrationColumn(
    string Name, bool Required, string Description,
    string[]? Aliases = null, bool ExportOnly = false);

/// <summary>A row's problems, split so rows that will still import say what they did about it.</summary>
internal sealed class RowProblems
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public void Error(string message) => Errors.Add(message);
    public void Warn(string message) => Warnings.Add(message);
}
