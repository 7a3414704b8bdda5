using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The station day starts at a configurable hour, not
/// midnight: a shift that opens 20:00 and closes 02:00 is ONE trading day
/// under fr_pump_day_start_will_allow, its sales split nowhere.
///
/// <para>Hour 0 = calendar midnight, the behaviour every figure had before
/// this setting — so an unset setting changes nothing. Non-zero, a forecourt that
/// never closes at 00:00 finally gets a day that matches it.</para>
///
/// <para>Stored against the SHIFT key (Shift.ClosedAt / ShiftExpense.At),
/// shifted back by the hour, NOT against the pump reading's calendar Date.</para>
/// </summary>
public static class PumpBusinessDay
{
    /// <summary>
    /// Hour 6 worked through: 03:00 on the 5th minus 6 hours is 21:00 on the 4th, so Of gives the
    /// 4th, and Start(4th, 6) is 06:00 on the 4th. A missing, non-numeric or out-of-range setting
    /// reads as 0, which is plain calendar midnight.
    /// </summary>
    public const string Setting = "FuelStation.DayStartHour";

    /// <summary>Configured hour, clamped to 0..12 — beyond half a day the "day"
    /// would mean nothing, and a typo must not re-key a whole period.</summary>
    public static async Task<int> HourAsync(ISystemSettingsService settings, CancellationToken ct = default)
        => int.TryParse(await settings.GetValueAsync(Setting, ct), out var h) && h is >= 0 and <= 12 ? h : 0;

    /// <summary>The instant a business day starts: the instant a shift for
    /// <paramref name="day"/> must CLOSE at (its expenses and unsold credit
    /// sales sit at this instant too, so the sweep picks them up).</summary>
    public static DateTime Start(DateTime day, int hour) => day.Date.AddHours(hour);

    /// <summary>The business day an instant falls in — what a sale/expense
    /// keyed looser than the shift close still reports under.</summary>
    public static DateTime Of(DateTime moment, int hour) => moment.AddHours(-hour).Date;
}
