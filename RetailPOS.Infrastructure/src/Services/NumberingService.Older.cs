/*
 * Hands out document numbers from per-entity-type rows of NumberingSequences, and lets callers
 * list, read, edit and preview those formats. Previews and generation share one rule:
 * ComputePeriodKey derives a period key from local time, the sequence restarts at 1 when that key
 * differs from the stored CurrentPeriodKey, and FormatNumber assembles the text. Only
 * GenerateAndConsumeNextNumberAsync advances NextSequence. It serializes concurrent callers inside
 * a transaction, using an in-process lock on SQLite or an UPDLOCK row lock on any other provider,
 * so a preview can differ from the number later consumed.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Transactional documents share the <see cref="NumberingSequence"/> table, each row keyed by an
/// <c>EntityType</c>. A row only hands out numbers while it is enabled; numbers combine the
/// configured prefix, an optional period key, a zero-padded sequence and the suffix.
/// </summary>
public class NumberingService : INumberingService
{
    private readonly RetailPosDbContext _db;

    public NumberingService(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default)
    {
        var rows = await _db.NumberingSequences
            .AsNoTracking()
            .OrderBy(x => x.EntityType)
            .ToListAsync(ct);

        // One timestamp is taken for the whole list so every preview is computed against the same
        // period.
        var now = DateTime.Now;
        return rows.Select(x => ToDto(x, now)).ToList();
    }

    public async Task<NumberingFormatDto?> GetFormatAsync(string entityType, CancellationToken ct = default)
    {
        var row = await _db.NumberingSequences
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.EntityType == entityType, ct);

        return row == null ? null : ToDto(row, DateTime.Now);
    }

    public async Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default)
    {
        // Throws KeyNotFoundException for an unknown entity type rather than creating a row;
        // NextSequence and CurrentPeriodKey are left untouched, so a changed ResetPeriod takes
        // effect at the next generation, when the computed key is compared with the stored one.
        var row = await _db.NumberingSequences.FirstOrDefaultAsync(x => x.EntityType == entityType, ct)
            ?? throw new KeyNotFoundException($"No numbering format row exists for '{entityType}'.");

        row.IsEnabled = dto.IsEnabled;
        row.Prefix = dto.Prefix;
        row.Suffix = dto.Suffix;
        row.PaddingWidth = dto.PaddingWidth;
        // Enum.Parse is case-sensitive here and throws ArgumentException for a name outside
        // NumberingResetPeriod, before anything is saved.
        row.ResetPeriod = Enum.Parse<NumberingResetPeriod>(dto.ResetPeriod);

        await _db.SaveChangesAsync(ct);
    }

    public async Task<string?> PreviewNextNumberAsync(string entityType, CancellationToken ct = default)
    {
        // Read-only: returns null for a missing or disabled row, and the shown number is not
        // reserved, so a concurrent generation can take it first.
        var row = await _db.NumberingSequences.AsNoTracking()
            .FirstOrDefaultAsync(x => x.EntityType == entityType, ct);
        if (row == null || !row.IsEnabled)
        {
            return null;
        }

        var periodKey = ComputePeriodKey(row.ResetPeriod, DateTime.Now);
        // A period rollover restarts at 1; with no reset period the key is null and NextSequence
        // is used as is.
        var seq = periodKey != null && periodKey != row.CurrentPeriodKey ? 1 : row.NextSequence;
        return FormatNumber(row.Prefix, periodKey, seq, row.PaddingWidth, row.Suffix);
    }

    public async Task<string> GenerateAndConsumeNextNumberAsync(string entityType, CancellationToken ct = default)
    {
        if (_db.Database.IsSqlite())
        {
            // SQLite does not honour the SQL Server lock hints, so an in-process lock per
            // entity type serializes number generation within the one process it runs in.
            using (await InProcessAppLock.AcquireAsync($"NumberingSequence:{entityType}", 10000, ct))
            {
                return await GenerateCoreAsync(entityType, useLockHint: false, ct);
            }
        }

        // Other providers rely on the UPDLOCK, ROWLOCK hint in GenerateCoreAsync to block a second
        // reader of the same row until the transaction ends.
        return await GenerateCoreAsync(entityType, useLockHint: true, ct);
    }

    private async Task<string> GenerateCoreAsync(string entityType, bool useLockHint, CancellationToken ct)
    {
        // The read, computation, and write-back must happen atomically relative to any other
        // terminal → otherwise two terminals read the same NextSequence, both consume it, and
        // the second save overwrites the first, causing duplicate numbers.
        var tx = _db.Database.CurrentTransaction == null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        try
        {
            // Drop any already-tracked copy so the row is re-read from the database under the lock.
            var tracked = _db.ChangeTracker.Entries<NumberingSequence>()
                .FirstOrDefault(e => e.Entity.EntityType == entityType);
            if (tracked != null)
            {
                // Without this, EF Core identity resolution would hand back the tracked instance
                // with its stale values instead of the row just locked.
                tracked.State = EntityState.Detached;
            }

            // The {0} placeholder is sent as a parameter, not spliced into the SQL; soft-deleted
            // rows are excluded here explicitly.
            var seq = await _db.NumberingSequences
                                .FromSqlRaw(useLockHint
                                    ? "SELECT * FROM NumberingSequences WITH (UPDLOCK, ROWLOCK) WHERE EntityType = {0} AND IsDeleted = 0"
                                    : "SELECT * FROM NumberingSequences WHERE EntityType = {0} AND IsDeleted = 0",
                                    entityType)
                                .FirstOrDefaultAsync(ct);

            var row = seq ?? throw new InvalidOperationException($"No numbering format configured for '{entityType}'.");

            if (!row.IsEnabled)
            {
                throw new InvalidOperationException($"Centralized numbering is not enabled for '{entityType}'.");
            }

            var periodKey = ComputePeriodKey(row.ResetPeriod, DateTime.Now);
            // Example: a monthly row whose CurrentPeriodKey is from an earlier month and whose
            // NextSequence is 58 yields usedSeq 1 and stores NextSequence 2; within the same month
            // it yields 58 and stores 59.
            var usedSeq = periodKey != null && periodKey != row.CurrentPeriodKey ? 1 : row.NextSequence;

            // Storing the key, null when there is no reset period, is what lets the next call
            // detect a rollover.
            row.CurrentPeriodKey = periodKey;
            row.NextSequence = usedSeq + 1;

            await _db.SaveChangesAsync(ct);

            // The number is final only once committed; if SaveChanges or the commit throws,
            // disposing the uncommitted transaction in finally rolls it back.
            if (tx != null)
            {
                await tx.CommitAsync(ct);
            }

            // Formatting uses the values read under the lock, after the commit.
            return FormatNumber(row.Prefix, periodKey, usedSeq, row.PaddingWidth, row.Suffix);
        }
        finally
        {
            if (tx != null)
            {
                await tx.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Same rollover rule as generation, but disabled rows show "(disabled)" instead of a number.
    /// </summary>
    private static NumberingFormatDto ToDto(NumberingSequence row, DateTime now)
    {
        var periodKey = ComputePeriodKey(row.ResetPeriod, now);
        var seq = periodKey != null && periodKey != row.CurrentPeriodKey ? 1 : row.NextSequence;
        var preview = row.IsEnabled
            ? FormatNumber(row.Prefix, periodKey, seq, row.PaddingWidth, row.Suffix)
            : "(disabled)";

        return new NumberingFormatDto(
            row.Id,
            row.EntityType,
            row.IsEnabled,
            row.Prefix,
            row.Suffix,
            row.PaddingWidth,
            row.ResetPeriod.ToString(),
            preview);
    }

    /// <summary>
    /// Monthly keys are the two-digit year plus two-digit month, and yearly keys are the four-digit
    /// year, both from the clock value passed in; any other reset period gives null, so the number
    /// has no period segment.
    /// </summary>
    private static string? ComputePeriodKey(NumberingResetPeriod resetPeriod, DateTime asOf) => resetPeriod switch
    {
        NumberingResetPeriod.Monthly => asOf.ToString("yyMM"),
        NumberingResetPeriod.Yearly => asOf.ToString("yyyy"),
        _ => null
    };

    private static string FormatNumber(string prefix, string? periodKey, int seq, int paddingWidth, string suffix)
    {
        // Example: prefix "INV", no period key, seq 42, padding 5 and an empty suffix give
        // "INV00042"; a padding of 0 or less is raised to 1, and a sequence wider than the padding
        // is printed in full.
        var seqText = seq.ToString(new string('0', Math.Max(paddingWidth, 1)));
        var body = periodKey == null ? seqText : $"{periodKey}-{seqText}";
        return $"{prefix}{body}{suffix}";
    }
}
