using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>The day-to-day station machinery: a tank's dip→volume chart, hand-over deletion,
/// and the fixed-asset register's depreciation.</summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>A tank's dip chart checked for what may be mis-typed: dip points whose volume doesn't rise,
    /// sections far steeper than the rest, and a top that misses the capacity. Every warning is a hint;
    /// nothing here blocks a save.</summary>
    public async Task<IReadOnlyList<string>> CheckDipChartAsync(int tankId, CancellationToken ct = default)
    {
        var tank = await _db.Tanks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tankId, ct)
                   ?? throw new KeyNotFoundException("Tank not found.");
        var chart = await _db.TankDipChartEntries.AsNoTracking()
            .Where(e => e.TankId == tankId).OrderBy(e => e.DipMm)
            .Select(e => new { e.DipMm, e.VolumeLiters }).ToListAsync(ct);

        var warnings = new List<string>();
        // An empty chart returns this one warning and skips every other check.
        if (chart.Count == 0)
        {
            warnings.Add("This tank has no dip chart.");
            return warnings;
        }

        var slopes = new List<decimal>();
        for (var i = 1; i < chart.Count; i++)
        {
            if (chart[i].VolumeLiters <= chart[i - 1].VolumeLiters)
                warnings.Add($"{chart[i].DipMm:N0} mm: {chart[i].VolumeLiters:N1} L is not more than " +
                             $"{chart[i - 1].DipMm:N0} mm ({chart[i - 1].VolumeLiters:N1} L).");

            var span = chart[i].DipMm - chart[i - 1].DipMm;
            // The chart is ordered by dip, so span is never negative; two entries at the same dip
            // would divide by zero and are left out.
            if (span > 0) slopes.Add((chart[i].VolumeLiters - chart[i - 1].VolumeLiters) / span);
        }

        // Judge sections against the chart's own typical slope - the median section - rather than an
        // overall average, which a chart with a flat bottom or a sloping body would skew.
        if (slopes.Count >= 5)
        {
            // The upper median of the sorted slopes. With six slopes 1, 2, 3, 4, 5, 6 L/mm, index
            // 3 gives 4.
            var typical = slopes.OrderBy(x => x).ToList()[slopes.Count / 2];
            for (var i = 1; i < chart.Count; i++)
            {
                var span = chart[i].DipMm - chart[i - 1].DipMm;
                // A median of zero or below gives no scale to compare against; falling sections
                // were already reported above.
                if (span <= 0 || typical <= 0) continue;
                var slope = (chart[i].VolumeLiters - chart[i - 1].VolumeLiters) / span;
                // With a typical slope of 2 L/mm, a section rising 7 L/mm is flagged (over 6) and
                // one rising 6 L/mm is not.
                if (slope > typical * 3)
                    warnings.Add($"{chart[i - 1].DipMm:N0}-{chart[i].DipMm:N0} mm: a jump of " +
                                 $"{chart[i].VolumeLiters - chart[i - 1].VolumeLiters:N0} L - check the typing.");
            }
        }

        decimal maximum = chart[^1].VolumeLiters;
        // The tolerance is 5% of capacity: for 20,000 L, a top of 19,000 L passes and 18,999 L
        // warns. A capacity of zero or less skips the check.
        if (tank.CapacityLiters > 0 && Math.Abs(maximum - tank.CapacityLiters) > tank.CapacityLiters * 0.05m)
            warnings.Add($"The chart's top ({maximum:N0} L) is far from the tank's capacity ({tank.CapacityLiters:N0} L).");
        return warnings;
    }

#if LEGACY_DUPLICATE // repeat; PumpRoutineService.cs beside AddHandoverAsync is built
    /// <summary>Removes a hand-over (soft delete) - the correction for one entered with the wrong
    /// readings. Only the newest hand-over of an open shift may go, so the readings stay a
    /// continuous sequence rather than one with a hole in the middle.</summary>
    public async Task DeleteHandoverAsync(int id, CancellationToken ct)
    {
        var handover = await _db.ShiftHandovers.Include(x => x.ShiftSession).FirstOrDefaultAsync(x => x.Id == id, ct)
                       ?? throw new KeyNotFoundException($"Hand-over {id} not found.");
        // A hand-over with no loaded shift also fails this and is refused.
        if (handover.ShiftSession?.Status != ShiftStatus.Open)
            throw new InvalidOperationException("This shift is closed - its hand-overs can no longer be removed.");

        // Only a strictly later HandedAt blocks; one at the same instant does not.
        var later = await _db.ShiftHandovers.AnyAsync(x => x.ShiftSessionId == handover.ShiftSessionId &&
                                                          x.HandedAt > handover.HandedAt, ct);
        if (later) throw new InvalidOperationException("Delete the later hand-over first.");

        handover.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }
#endif

    /// <summary>The depreciation schedules of the fixed assets as of a date - every asset entry with an
    /// amount above 0, oldest first.</summary>
    public async Task<IReadOnlyList<AssetDepreciationDto>> GetAssetDepreciationAsync(DateTime asOf, CancellationToken ct)
    {
        var assets = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Asset" && e.Amount > 0)
            .OrderBy(e => e.EntryDate).ToListAsync(ct);
        return assets.Select(asset => AssetSchedule.Depreciation(asset, asOf)).ToList();
    }

    /// <summary>Straight-line depreciation of an asset register entry: Amount is the cost, Quantity
    /// the life in years (5 when unset), RefNo the tag; whole months from purchase to asOf count.</summary>
    private static class AssetSchedule
    {
        public static AssetDepreciationDto Depreciation(StationRegisterEntry a, DateTime asOf)
        {
            var life = a.Quantity > 0 ? a.Quantity : 5;
            var monthly = Math.Round(a.Amount / (life * 12), 2);
            var months = Math.Max(0, (asOf.Year - a.EntryDate.Year) * 12 + asOf.Month - a.EntryDate.Month);
            // Capped at cost, so the rounded monthly charge never takes the book value below zero.
            var charged = Math.Min(a.Amount, monthly * months);
            return new AssetDepreciationDto(a.Id, a.Title, a.RefNo ?? "", a.EntryDate, a.Amount, life, monthly,
                charged, a.Amount - charged);
        }
    }
}
