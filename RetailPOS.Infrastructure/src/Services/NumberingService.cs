using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// <see cref="INumberingService"/> implementation.
/// <para>
/// <b>SQL Server:</b> <see cref="GenerateAndConsumeNextNumberAsync(string,CancellationToken)"/>
/// locks the counter row with <c>WITH (UPDLOCK, ROWLOCK)</c> and advances it, so no two concurrent commits ever draw
/// the same number. <b>SQLite:</b> the SQL-Server lock hint (which SQLite doesn't support) is skipped and the whole
/// allocate-and-consume block is serialized behind <see cref="InProcessAppLock"/> instead.
/// </para>
/// <para>
/// <b>Out-of-order sales invoices:</b> the per-entity counter only ever moves forward, so a sales invoice numbered
/// for an accounting period OLDER than the stored one would otherwise get a number from the current period's
/// counter. <see cref="GenerateAndConsumeNextNumberAsync(string,DateTime,CancellationToken)"/> detects this case
/// and computes the number from the DATABASE instead: the count of invoices with that period prefix, plus 1,
/// advanced past any number that already exists.
/// </para>
/// <para>
/// If the caller already has a transaction open, the counter update runs inside it; otherwise this service starts
/// and commits its own.
/// </para>
/// </summary>
public class NumberingService : INumberingService
{
    private readonly RetailPosDbContext _db;
    // Numbers this service handed out for an earlier period, so a second request before the first
    // invoice is saved moves past them.
    private readonly HashSet<string> _earlierPeriodNumbers = new();

    public NumberingService(RetailPosDbContext db) => _db = db;

    public async Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default)
    {
        var rows = await _db.NumberingSequences.AsNoTracking().OrderBy(x => x.EntityType).ToListAsync(ct);
        // One timestamp for every row, so all previews in the list use the same period.
        var now = DateTime.Now;
        return rows.Select(x => ToDto(x, now)).ToList();
    }

    public async Task<NumberingFormatDto?> GetFormatAsync(string entityType, CancellationToken ct = default)
    {
        var row = await _db.NumberingSequences.AsNoTracking()
            .FirstOrDefaultAsync(x => x.EntityType == entityType, ct);
        return row == null ? null : ToDto(row, DateTime.Now);
    }

    public async Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default)
    {
        // A missing row is an error. Format rows are never created here, only edited.
        var row = await _db.NumberingSequences.FirstOrDefaultAsync(x => x.EntityType == entityType, ct)
            ?? throw new KeyNotFoundException($"No numbering format row exists for '{entityType}'.");

        row.IsEnabled = dto.IsEnabled;
        row.Prefix = dto.Prefix;
        row.Suffix = dto.Suffix;
        row.PaddingWidth = dto.PaddingWidth;
        // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not a
        // NumberingResetPeriod member, before anything is saved.
        row.ResetPeriod = Enum.Parse<NumberingResetPeriod>(dto.ResetPeriod);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string?> PreviewNextNumberAsync(string entityType, CancellationToken ct = default)
    {
        var row = await _db.NumberingSequences.AsNoTracking().FirstOrDefaultAsync(x => x.EntityType == entityType, ct);
        // A missing or disabled format has no preview, not an error.
        if (row == null || !row.IsEnabled) return null;

        var periodKey = ComputePeriodKey(row.ResetPeriod, DateTime.Now);
        // Read-only peek with the same rule as the allocation, but no lock. A concurrent save can
        // take this number first.
        var peekSeq = periodKey != null && periodKey != row.CurrentPeriodKey ? 1 : row.NextSequence;
        return FormatNumber(row.Prefix, periodKey, peekSeq, row.PaddingWidth, row.Suffix);
    }

    /// <inheritdoc cref="INumberingService.GenerateAndConsumeNextNumberAsync(string,DateTime,CancellationToken)" />
    /// <remarks>
    /// Two cases, in order:
    /// <list type="number">
    /// <item><c>EntityType</c> is <c>"SalesInvoice"</c>, numbering is enabled with a reset period, and the requested
    /// <paramref name="asOf"/> period is <i>older</i> than the stored one. The number is computed from the DATABASE
    /// (count of existing invoices with that period prefix, plus 1, moved forward past any number that already
    /// exists or that this service already handed out) instead of the counter; the stored counter is left untouched.</item>
    /// <item>Every other case: exactly
    /// <see cref="GenerateAndConsumeNextNumberAsync(string,CancellationToken)"/>.</item>
    /// </list>
    /// </remarks>
    public async Task<string> GenerateAndConsumeNextNumberAsync(string entityType, DateTime asOf, CancellationToken ct = default)
    {
        // Only sales invoices can be numbered into an earlier period. Every other entity type
        // always draws from the counter.
        if (entityType == "SalesInvoice")
        {
            var row = await _db.NumberingSequences.AsNoTracking().FirstOrDefaultAsync(r => r.EntityType == entityType, ct);
            var period = row != null && row.IsEnabled ? ComputePeriodKey(row.ResetPeriod, asOf) : null;

            // Ordinal comparison orders keys by time because both formats are fixed-width digits,
            // for example "2403" < "2405".
            if (row != null && period != null && row.CurrentPeriodKey != null && string.CompareOrdinal(period, row.CurrentPeriodKey) < 0)
            {
                // Example: prefix "INV", period "2403", padding 4, five invoices starting
                // "INV2403-": next is 6, giving "INV2403-0006". If that number is already taken,
                // the loop moves on to 7 and so on.
                var head = (row.Prefix ?? string.Empty) + period + "-";
                // On SQL Server the counter row is locked as the counter path locks it, until the
                // caller's transaction ends, so a second terminal counts this invoice once it is
                // saved. On SQLite the caller's transaction already holds the database's write lock.
                if (!_db.Database.IsSqlite())
                    await _db.NumberingSequences.FromSqlRaw("SELECT * FROM NumberingSequences WITH (UPDLOCK, ROWLOCK) WHERE EntityType = {0} AND IsDeleted = 0", entityType)
                        .AsNoTracking().FirstOrDefaultAsync(ct);
                var existingCount = await _db.SalesInvoices.CountAsync(i => i.InvoiceNo.StartsWith(head), ct);
                var next = existingCount + 1;
                var number = FormatNumber(row.Prefix, period, next, row.PaddingWidth, row.Suffix);
                while (_earlierPeriodNumbers.Contains(number) || await _db.SalesInvoices.AnyAsync(i => i.InvoiceNo == number, ct))
                {
                    next++;
                    number = FormatNumber(row.Prefix, period, next, row.PaddingWidth, row.Suffix);
                }
                _earlierPeriodNumbers.Add(number);
                return number;
            }
        }

        // Same-period, later-period and non-invoice requests ignore asOf and number by the current
        // clock.
        return await GenerateAndConsumeNextNumberAsync(entityType, ct);
    }

    public async Task<string> GenerateAndConsumeNextNumberAsync(string entityType, CancellationToken ct = default)
    {
        if (_db.Database.IsSqlite())
        {
            // The lock is per entity type and is held until the allocation has been saved, because
            // the using scope ends only when this method returns.
            using var _ = await InProcessAppLock.AcquireAsync("NumberingSequence:" + entityType, 10000, ct);
            return await AllocateAndConsumeAsync(useLockHint: false);
        }

        return await AllocateAndConsumeAsync(useLockHint: true);

        async Task<string> AllocateAndConsumeAsync(bool useLockHint)
        {
            // With a caller's transaction, the counter change becomes durable only when the caller
            // commits, and it rolls back with the caller.
            var tx = _db.Database.CurrentTransaction == null ? await _db.Database.BeginTransactionAsync(ct) : null;
            try
            {
                // Detach an already-tracked counter row for this entity type so the query below
                // materializes the current database values instead of the stale tracked instance.
                var alreadyTracked = _db.ChangeTracker.Entries<NumberingSequence>()
                    .FirstOrDefault(e => e.Entity.EntityType == entityType);
                if (alreadyTracked != null) alreadyTracked.State = EntityState.Detached;

                // entityType goes in as a SQL parameter ({0}), not as text. On SQL Server the
                // update lock is held until the transaction ends, so a second caller waits here
                // until the first one commits.
                var raw = await _db.NumberingSequences
                    .FromSqlRaw("SELECT * FROM NumberingSequences " +
                                 (useLockHint ? "WITH (UPDLOCK, ROWLOCK) " : "") +
                                 "WHERE EntityType = {0} AND IsDeleted = 0", entityType)
                    .FirstOrDefaultAsync(ct);
                var row = raw ?? throw new InvalidOperationException($"No numbering format configured for '{entityType}'.");
                if (!row.IsEnabled) throw new InvalidOperationException($"Centralized numbering is not enabled for '{entityType}'.");

                var periodKey = ComputePeriodKey(row.ResetPeriod, DateTime.Now);
                // A new period restarts at 1. With no reset period the key is null and the counter
                // just continues.
                var usedSeq = periodKey != null && periodKey != row.CurrentPeriodKey ? 1 : row.NextSequence;

                row.CurrentPeriodKey = periodKey;
                row.NextSequence = usedSeq + 1;
                await _db.SaveChangesAsync(ct);

                // If SaveChanges throws, the transaction is disposed without a commit, so the
                // counter does not move.
                if (tx != null) await tx.CommitAsync(ct);
                return FormatNumber(row.Prefix, periodKey, usedSeq, row.PaddingWidth, row.Suffix);
            }
            finally
            {
                if (tx != null) await tx.DisposeAsync();
            }
        }
    }

    private static NumberingFormatDto ToDto(NumberingSequence row, DateTime now)
    {
        var periodKey = ComputePeriodKey(row.ResetPeriod, now);
        var wouldUseSeq = periodKey != null && periodKey != row.CurrentPeriodKey ? 1 : row.NextSequence;
        var preview = row.IsEnabled ? FormatNumber(row.Prefix, periodKey, wouldUseSeq, row.PaddingWidth, row.Suffix) : "(disabled)";
        return new NumberingFormatDto(row.Id, row.EntityType, row.IsEnabled, row.Prefix, row.Suffix,
            row.PaddingWidth, row.ResetPeriod.ToString(), preview);
    }

    /// <summary>
    /// Monthly March 2024 gives "2403". Yearly gives "2024". Any other reset period gives null,
    /// which means no reset and no period segment.
    /// </summary>
    private static string? ComputePeriodKey(NumberingResetPeriod resetPeriod, DateTime asOf) => resetPeriod switch
    {
        NumberingResetPeriod.Monthly => asOf.ToString("yyMM"),
        NumberingResetPeriod.Yearly => asOf.ToString("yyyy"),
        _ => null,
    };

    /// <summary>Middle segment is <c>periodKey + "-" + sequence</c> when a reset period is configured,
    /// otherwise just the sequence (no period key, no separator); prefix and suffix wrap it.</summary>
    private static string FormatNumber(string? prefix, string? periodKey, int seq, int paddingWidth, string? suffix)
    {
        // Width 4 turns 7 into "0007". Widths below 1 act as 1, and values wider than the width
        // are not cut, so 12345 stays "12345".
        var padded = seq.ToString(new string('0', Math.Max(paddingWidth, 1)));
        var middle = periodKey != null ? $"{periodKey}-{padded}" : padded;
        return $"{prefix}{middle}{suffix}";
    }
}
