using System;

namespace RetailPOS.Infrastructure.Services;

public static class SubmissionBackoff
{
    /// <summary>
    /// Zero or negative counts share the first 5-minute step; five or more failures stay at 24
    /// hours.
    /// </summary>
    public static TimeSpan For(int failedAttempts) => failedAttempts switch
    {
        <= 1 => TimeSpan.FromMinutes(5),
        2 => TimeSpan.FromMinutes(15),
        3 => TimeSpan.FromHours(1),
        4 => TimeSpan.FromHours(6),
        _ => TimeSpan.FromHours(24)
    };

    // Ceiling interval for a blocked invoice: the regular backoff is capped at 1h instead of
    // escalating to the full 24h daily cadence.
    public static TimeSpan ForBlocked(int failedAttempts)
    {
        // Example: 5 failures give 24h, capped to 1h; 2 failures keep 15 minutes.
        var capTicks = Math.Min(For(failedAttempts).Ticks, TimeSpan.FromHours(1).Ticks);
        return TimeSpan.FromTicks(capTicks);
    }

    /// <summary>
    /// A null next-attempt time means no retry has been scheduled, so the invoice is due
    /// immediately; equality with now also counts as due.
    /// </summary>
    public static bool IsDue(DateTime? nextAttemptAtUtc, DateTime nowUtc) => nextAttemptAtUtc is null || nextAttemptAtUtc.Value <= nowUtc;
}
