/*
 * Saves, soft-deletes and lists station register entries, and keeps each entry's accounting
 * voucher in step with it. SaveRegisterEntryAsync validates the input and writes the entry. It
 * then calls PostRegisterAsync, which replaces any voucher numbered from the entry's id, and both
 * steps share one transaction. DeleteRegisterEntryAsync removes a tank transfer's stock moves and
 * the voucher before flagging the entry deleted. ToRegisterDtosAsync turns rows into DTOs with a
 * display name taken from three batched lookups.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using System.Globalization;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    // ------------------------------------------------------------------
    // Daily routine — every register
    // ------------------------------------------------------------------

    private async Task<IReadOnlyList<StationRegisterDto>> ToRegisterDtosAsync(
        List<StationRegisterEntry> rows, CancellationToken ct)
    {
        // Distinct id lists let each lookup below run as one query per table instead of one per
        // row.
        var tankIds = rows.Where(r => r.TankId.HasValue).Select(r => r.TankId!.Value).Distinct().ToList();
        var pumpIds = rows.Where(r => r.PumpId.HasValue).Select(r => r.PumpId!.Value).Distinct().ToList();
        var userIds = rows.Where(r => r.UserId.HasValue).Select(r => r.UserId!.Value).Distinct().ToList();

        var tanks = await _db.Tanks.AsNoTracking()
            .Where(t => tankIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var pumps = await _db.Pumps.AsNoTracking()
            .Where(t => pumpIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var users = await _db.Users.AsNoTracking()
            .Where(t => userIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.FullName, ct);

        // The display name prefers the user, then the tank, then the pump. An id whose row isn't
        // found falls through to the next, and the name is null when none match.
        return rows.Select(e => new StationRegisterDto(
            e.Id, e.Kind, e.EntryDate, e.Title, e.RefNo,
            e.TankId, e.PumpId, e.NozzleId, e.UserId,
            e.Amount, e.Quantity, e.DueDate, e.Status, e.Notes, e.PhotoPath, e.VoucherNo,
            e.UserId != null && users.TryGetValue(e.UserId.Value, out var u) ? u
                : e.TankId != null && tanks.TryGetValue(e.TankId.Value, out var t) ? t
                : e.PumpId != null && pumps.TryGetValue(e.PumpId.Value, out var p) ? p : null)).ToList();
    }

    /// <summary>
    /// Creates an entry when dto.Id is null and updates it otherwise, returning the entry's id.
    /// </summary>
    public async Task<int> SaveRegisterEntryAsync(SaveStationRegisterDto dto, CancellationToken ct = default)
    {
        if (!PumpRegisterKinds.All.Contains(dto.Kind))
            throw new InvalidOperationException("Unknown register.");
        if (string.IsNullOrWhiteSpace(dto.Title))
            throw new InvalidOperationException("Enter what it is (the title).");

        // The check allows up to one day past the current local time, so a small clock or
        // time-zone gap isn't rejected.
        if (dto.EntryDate > DateTime.Now.AddDays(1))
            throw new InvalidOperationException("The date can't be in the future.");

        StationRegisterEntry entry;
        // Kind is set only on creation, so an edit never changes an existing entry's register.
        if (dto.Id is int id)
            entry = await _db.StationRegisterEntries.FirstOrDefaultAsync(e => e.Id == id, ct)
                    ?? throw new KeyNotFoundException($"Register entry {id} not found.");
        else
        {
            entry = new StationRegisterEntry { Kind = dto.Kind };
            _db.StationRegisterEntries.Add(entry);
        }

        entry.EntryDate = dto.EntryDate;
        entry.Title = dto.Title.Trim();
        // Blank optional text is stored as null rather than as an empty string.
        entry.RefNo = string.IsNullOrWhiteSpace(dto.RefNo) ? null : dto.RefNo.Trim();
        entry.TankId = dto.TankId;
        entry.PumpId = dto.PumpId;
        entry.NozzleId = dto.NozzleId;
        entry.UserId = dto.UserId;
        entry.Amount = dto.Amount;
        entry.Quantity = dto.Quantity;
        entry.DueDate = dto.DueDate;
        entry.Status = string.IsNullOrWhiteSpace(dto.Status) ? null : dto.Status.Trim();
        entry.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
        entry.PhotoPath = string.IsNullOrWhiteSpace(dto.PhotoPath) ? null : dto.PhotoPath;
        // The entry and its voucher commit together: a period check that refuses the posting
        // keeps the entry as it was.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // This first save gives a new entry its database id, which PostRegisterAsync needs to
        // build the voucher number.
        await _db.SaveChangesAsync(ct);

        await PostRegisterAsync(entry, dto.PostToAccounts, dto.PaymentMode, dto.MoneyAccountId, ct);
        await tx.CommitAsync(ct);

        return entry.Id;
    }

    // money registers post against their system account and a cash/bank money account, like an expense
    private async Task PostRegisterAsync(StationRegisterEntry entry, bool post,
        string? paymentMode, int? moneyAccountId, CancellationToken ct)
    {
        // For example, id 42 gives "REG-000042". Ids past six digits simply print longer.
        var voucher = $"REG-{entry.Id:D6}";
        var old = await _db.JournalEntries.Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.VoucherNo == voucher, ct);
        // Any earlier voucher is removed even when posting is now off. If that voucher's period is
        // closed, the check throws and the caller's transaction rolls the entry back too.
        if (old is not null)
        {
            await _db.EnsurePeriodOpenAsync(old.EntryDate, ct);
            _db.JournalEntries.Remove(old);
            entry.VoucherNo = null;
        }

        var target = PumpRegisterKinds.PostingAccount(entry.Kind);
        // No voucher is written when posting is off, the kind has no posting account, or the
        // amount is zero.
        if (post && target is { } t && entry.Amount != 0m)
        {
            await _db.EnsurePeriodOpenAsync(entry.EntryDate, ct);
            var accountName = await _db.GetSystemAccountAsync(t.Account, ct);
            // The payment mode defaults to Cash. The flag passed is true only for "Bank" or
            // "Cheque".
            var moneyId = await _db.ResolveMoneyAccountAsync(
                DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode ?? "Cash"), moneyAccountId,
                paymentMode == "Bank" || paymentMode == "Cheque", ct);
            // Worked example: an amount of -250 on an account whose WhenPaid is true gives amt 250
            // and debitAccount true. That makes a Payment voucher that debits the posting account
            // 250 and credits the money account 250.
            var amt = Math.Abs(entry.Amount);
            // the account's flag decides which sign debits the posting account; the other sign debits money
            var debitAccount = t.WhenPaid ? entry.Amount < 0m : entry.Amount > 0m;

            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = voucher,
                VoucherType = debitAccount ? VoucherType.Payment : VoucherType.Receipt,
                EntryDate = entry.EntryDate,
                ReferenceNo = voucher,
                Description = $"{entry.Kind}: {entry.Title}",
                Lines = debitAccount
                    ? new List<JournalEntryLine>
                    {
                        new() { AccountId = accountName.Id, DebitAmount = amt },
                        new() { AccountId = moneyId.Id, CreditAmount = amt },
                    }
                    : new List<JournalEntryLine>
                    {
                        new() { AccountId = moneyId.Id, DebitAmount = amt },
                        new() { AccountId = accountName.Id, CreditAmount = amt },
                    },
            });
            entry.VoucherNo = voucher;
        }

        // One save stores the removal of the old voucher, the new voucher and the entry's
        // VoucherNo.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Soft-deletes the entry inside a transaction, along with its transfer stock moves and its
    /// voucher, and throws KeyNotFoundException for an unknown id.
    /// </summary>
    public async Task DeleteRegisterEntryAsync(int id, CancellationToken ct = default)
    {
        var entry = await _db.StationRegisterEntries.FirstOrDefaultAsync(e => e.Id == id, ct)
                    ?? throw new KeyNotFoundException($"Register entry {id} not found.");
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // Stock transfer documents share these reference types, so only the tank's fuel is matched.
        var tankProductId = entry.Kind == "TankTransfer"
            ? await _db.Tanks.Where(t => t.Id == entry.TankId).Select(t => (int?)t.ProductId).FirstOrDefaultAsync(ct)
            : null;
        // a surplus or deficit's stock move voids with it
        if (entry.Kind == "TankTransfer"
            && await _db.StockLedgerEntries.AnyAsync(e => e.ReferenceId == id && e.ProductId == tankProductId
                && (e.ReferenceType == StockReferenceType.StockTransferOut
                    || e.ReferenceType == StockReferenceType.StockTransferIn), ct))
        {
            // This delete runs straight against the database rather than waiting for SaveChanges
            // below; if the period check below refuses, the transaction puts the rows back.
            await _db.StockLedgerEntries
                .Where(e => e.ReferenceId == id && e.ProductId == tankProductId
                    && (e.ReferenceType == StockReferenceType.StockTransferOut
                        || e.ReferenceType == StockReferenceType.StockTransferIn))
                .ExecuteDeleteAsync(ct);
        }
        // A voucher number whose journal no longer exists is skipped. A closed period throws,
        // which rolls back the stock delete above.
        if (entry.VoucherNo is { } v)
        {
            var journal = await _db.JournalEntries.Include(j => j.Lines).FirstOrDefaultAsync(j => j.VoucherNo == v, ct);
            if (journal is not null)
            {
                await _db.EnsurePeriodOpenAsync(journal.EntryDate, ct);
                _db.JournalEntries.Remove(journal);
            }
        }
        // The row stays in the table and is only flagged as deleted.
        entry.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Accepted date-time layouts, in year-first and day-first orders, each with and without
    /// seconds.
    /// </summary>
    private static readonly string[] PunchFormats =
    {
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
        "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm",
        "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm",
        "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm",
        "d/M/yyyy H:mm:ss", "d/M/yyyy H:mm",
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm",
    };

    /// <summary>
    /// RoundtripKind keeps a UTC or offset marker in the string. ToLocalTime then converts it, and
    /// it treats a value with no zone as UTC. The method returns null when the text doesn't parse.
    /// </summary>
    internal static DateTime? ParseLocalTime(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value.ToLocalTime()
            : null;

    /// <summary>
    /// The invariant culture always writes a '.' decimal separator, whatever the machine's culture.
    /// </summary>
    internal static string FormatInvariant(decimal v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Closing is null while the nozzle has no closing reading.
    /// </summary>
    public sealed record ShiftReadingRow(
        int Id, int NozzleId, string Name, string Product,
        decimal OpeningReading, decimal? Closing, decimal UnitPrice);
}
