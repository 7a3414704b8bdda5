/*
 * Reads posted overage and shortage fuel trip adjustments from the given query, then attaches to
 * each the summed debits of its journal entry lines, loaded in a second query and matched in
 * memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<List<(int FuelTripId, int ProductId, DateTime CreatedAt, FuelAdjustmentKind Kind, decimal QuantityLiters, decimal Amount)>> GetPostedAdjustmentsAsync(IQueryable<FuelTripAdjustment> source, CancellationToken ct)
    {
        // The adjustments are materialized here so their journal ids can be collected for the
        // second query.
        var raw = await source.AsNoTracking()
            .Where(a => a.Status == FuelAdjustmentStatus.Posted
                     && (a.Kind == FuelAdjustmentKind.Overage || a.Kind == FuelAdjustmentKind.Shortage))
            .Select(a => new
            {
                a.FuelTripId,
                a.ProductId,
                CreatedAt = a.CreatedAt,
                a.Kind,
                a.QuantityLiters,
                a.JournalEntryId
            })
            .ToListAsync(ct);

        var journalIds = raw.Where(r => r.JournalEntryId.HasValue).Select(r => r.JournalEntryId!.Value).ToList();
        // Only lines of the collected journals are loaded; debits are summed per journal, so lines
        // of 100 and 50 give 150.
        var amounts = (await _db.JournalEntryLines.AsNoTracking()
                .Where(l => journalIds.Contains(l.JournalEntryId))
                .Select(l => new { l.JournalEntryId, l.DebitAmount })
                .ToListAsync(ct))
            .GroupBy(l => l.JournalEntryId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.DebitAmount));

        // A null journal id is looked up as key 0; any id without summed lines yields 0m.
        return raw.Select(r => (r.FuelTripId, r.ProductId, r.CreatedAt, r.Kind, r.QuantityLiters, amounts.TryGetValue(r.JournalEntryId ?? 0, out var d) ? d : 0m)).ToList();
    }
}
