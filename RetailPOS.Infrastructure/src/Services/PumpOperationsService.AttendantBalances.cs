using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
namespace RetailPOS.Infrastructure.Services;
public partial class PumpOperationsService : IPumpOperationsService
{
#if LEGACY_DUPLICATE // other version (other AttendantCashEntryKind names); PumpOperationsService.cs is built
    public async Task DeleteCashMovementAsync(int id, CancellationToken ct = default)
    {
        var m = await _db.ShiftCashMovements.Include(x => x.ShiftSession).FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new KeyNotFoundException($"Cash movement {id} not found.");
        // A movement whose shift is missing counts as not open, so it is refused as well.
        if (m.ShiftSession?.Status != ShiftStatus.Open) throw new InvalidOperationException("This shift is already closed - its cash drops and deposits can no longer be removed.");

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        if (m.Kind == ShiftCashMovementKind.BankDeposit)
        {
            // If no original deposit voucher is found, the movement is still removed, but no
            // reversal is posted.
            var voucher = await _db.JournalEntries.Include(j => j.Lines).FirstOrDefaultAsync(j => j.VoucherNo == DepositVoucher(id), ct);
            if (voucher != null) _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = "JV-DEP-DEL-" + id.ToString("D6"), VoucherType = VoucherType.Journal, EntryDate = DateTime.Now,
                Description = "Reversal of " + voucher.VoucherNo,
                Lines = voucher.Lines.Select(l => new JournalEntryLine { AccountId = l.AccountId, DebitAmount = l.CreditAmount, CreditAmount = l.DebitAmount }).ToList()
            });
        }
        // This is a soft delete, so the row is kept.
        m.IsDeleted = true;
        // The reversal and the deletion are saved together and only take effect when the
        // transaction commits.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
#endif
    public async Task<IReadOnlyList<AttendantBalanceDto>> GetAttendantBalancesAsync(CancellationToken ct = default)
    {
        var entries = await _db.AttendantCashEntries.AsNoTracking()
            .Select(e => new { e.UserId, e.Kind, e.Amount, Name = e.User != null ? e.User.FullName : string.Empty }).ToListAsync(ct);
        // Entries with no user are grouped under an empty name, and the list is sorted with the
        // highest balance first.
        return entries.GroupBy(e => new { e.UserId, e.Name }).Select(g =>
        {
            decimal Sum(AttendantCashEntryKind kind) => g.Where(e => e.Kind == kind).Sum(e => e.Amount);
            decimal float_ = Sum(AttendantCashEntryKind.Shortage), paidOut = Sum(AttendantCashEntryKind.Recovery), taken = Sum(AttendantCashEntryKind.WriteOff);
            // The last value is the number of float issues, not their total.
            return new AttendantBalanceDto(g.Key.UserId, g.Key.Name, float_, Sum(AttendantCashEntryKind.Excess), paidOut, taken, float_ - paidOut - taken, g.Count(e => e.Kind == AttendantCashEntryKind.Shortage));
        }).OrderByDescending(b => b.Balance).ToList();
    }
}
