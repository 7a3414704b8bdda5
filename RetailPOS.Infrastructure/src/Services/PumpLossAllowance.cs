using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The station reported a 0.15% loss allowance while the
/// regulator's summer ACCEPT is 0.27%. The like-for-like check
/// (fr_stock_losses_more_than_allowed) bands on the measured loss against the
/// allowance, so a short summer month could look over the line it actually
/// passes, and a winter month the other way.
///
/// <para>The allowance is now seasonal — a summer figure over the configured
/// months, a winter figure the rest of the year — and a season without its own
/// figure falls back to the general allowance.</para>
/// </summary>
public sealed record PumpLossAllowance(decimal BasePct, decimal? SummerPct, decimal? WinterPct,
    int SummerFrom, int SummerTo)
{
    public const string SummerSetting = "FuelStation.SummerLossPct";
    public const string WinterSetting = "FuelStation.WinterLossPct";

    /// <summary>Summer months, a "from-to" pair of month numbers.</summary>
    public const string MonthsSetting = "FuelStation.SummerMonths";

    /// <summary>True when <paramref name="day"/>'s month falls inside the
    /// configured summer period. A wrapped pair (10→2) runs Oct,Nov,Dec,Jan,Feb.</summary>
    public bool IsSummer(DateTime day)
        => SummerFrom <= SummerTo
            ? day.Month >= SummerFrom && day.Month <= SummerTo
            : day.Month >= SummerFrom || day.Month <= SummerTo;

    /// <summary>The allowance that applies to <paramref name="day"/> — the
    /// season's own figure when it has one, else the general one.</summary>
    public decimal PctFor(DateTime day)
        => (IsSummer(day) ? SummerPct : WinterPct) ?? BasePct;

    public static async Task<PumpLossAllowance> LoadAsync(RetailPosDbContext db, CancellationToken ct = default)
    {
        // A single query reads every key needed. A duplicate key in the table makes
        // ToDictionaryAsync throw.
        var v = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == PumpLossAllowanceSetting.Key || s.Key == PumpLeakageSetting.Key
                     || s.Key == SummerSetting || s.Key == WinterSetting
                     || s.Key == MonthsSetting)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A missing, unparsable or negative figure becomes null, so that season falls back to the
        // general allowance. Invariant culture keeps "0.27" readable whatever the server locale.
        static decimal? Parse(Dictionary<string, string> v, string k)
            => v.TryGetValue(k, out var t) && decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= 0
                ? d : null;

        // The summer months are a WRAPPING pair (a..b, cyclic).
        var months = (v.TryGetValue(MonthsSetting, out var m) ? m ?? "" : "")
            .Split('-', StringSplitOptions.RemoveEmptyEntries);
        // The defaults stand unless the setting splits into exactly two valid months. "6-" leaves
        // one part and so keeps them.
        int from = PumpLossAllowanceSetting.DefaultSummerFrom, to = PumpLossAllowanceSetting.DefaultSummerTo;
        if (months.Length == 2
            && int.TryParse(months[0].Trim(), out var mFrom) && int.TryParse(months[1].Trim(), out var mTo)
            && mFrom is >= 1 and <= 12 && mTo is >= 1 and <= 12)
        {
            from = mFrom;
            to = mTo;
        }

        // With base 0.15, summer 0.27, no winter figure and months 6-8, July gives 0.27 and
        // January gives 0.15.
        return new(
            Parse(v, PumpLossAllowanceSetting.Key) ?? PumpLossAllowanceSetting.DefaultPct,
            Parse(v, SummerSetting),
            Parse(v, WinterSetting),
            from,
            to);
    }

    /// <summary>
    /// Each call queries the settings again. For many days, load once and call PctFor.
    /// </summary>
    public static async Task<decimal> PctAsync(RetailPosDbContext db, DateTime day, CancellationToken ct = default)
        => (await LoadAsync(db, ct)).PctFor(day);
}

/// <summary>The general loss allowance: its settings key, default figure and default summer months.</summary>
public static class PumpLossAllowanceSetting
{
    public const string Key = "FuelStation.LossAllowancePct";
    public const decimal DefaultPct = 0.15m;
    public const int DefaultSummerFrom = 6;
    public const int DefaultSummerTo = 8;
}

/// <summary>The leakage allowance kept beside the loss allowance.</summary>
public static class PumpLeakageSetting
{
    public const string Key = "FuelStation.LeakagePct";
}
