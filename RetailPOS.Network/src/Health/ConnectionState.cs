using System;

namespace RetailPOS.Network.Health;

public sealed record LinkStatus(LinkState State, string Text, int? LatencyMs, int ConsecutiveFailures);

/// <summary>
/// Turns raw round-trip measurements into the one simple traffic-light an untrained cashier
/// can act on. Pure logic — the DB pings run elsewhere; this only classifies and applies
/// hysteresis so the light doesn't flicker amber/red on a single dropped packet over Wi-Fi.
///
/// AMBER = working but degraded (slow, or a couple of retries).
/// RED   = cannot reach the server. The cashier is NOT blocked: the sale stays on screen and
///         waits.
/// </summary>
public sealed class ConnectionStateTracker
{
    public int SlowMs { get; init; } = 800;
    public int RedAfterFailures { get; init; } = 3;

    /// <summary>
    /// Starts amber, so the light is never green before a first measurement.
    /// </summary>
    public LinkStatus Current { get; private set; } =
        new(LinkState.Amber, "Connecting to the server...", null, 0);

    private int _failures;
    private int? _lastLatency;

    public LinkStatus ReportSuccess(int latencyMs)
    {
        _failures = 0;
        _lastLatency = latencyMs;
        // Strictly greater: exactly 800 ms is still green. Any success zeroes the count, so one
        // good ping clears red.
        Current = latencyMs > SlowMs
            ? new LinkStatus(LinkState.Amber, $"Connected, but the server is slow ({latencyMs} ms).", latencyMs, 0)
            : new LinkStatus(LinkState.Green, $"Connected to the server ({latencyMs} ms).", latencyMs, 0);
        return Current;
    }

    public LinkStatus ReportFailure()
    {
        _failures++;
        // With the default of 3, failures 1 and 2 stay amber and keep the last good latency; the
        // third turns red.
        Current = _failures >= RedAfterFailures
            ? new LinkStatus(LinkState.Red,
                "Server unreachable. Your sale is kept on screen; it will be saved when the server is back. Trying again...",
                null, _failures)
            : new LinkStatus(LinkState.Amber, "Connection to the server is unstable. Trying again...",
                _lastLatency, _failures);
        return Current;
    }

    public int Failures => _failures;

    /// <summary>
    /// Exponential backoff with a 30 s ceiling. A till in a shop recovering from a net cut
    /// must NOT hammer a server that is still coming up.
    /// </summary>
    public static TimeSpan NextDelay(int consecutiveFailures)
    {
        // No failures: the delay used while healthy.
        if (consecutiveFailures <= 0) return TimeSpan.FromSeconds(10);
        // Failures 1, 2, 3, 4 give 2, 4, 8, 16 s; 5 and above cap at 30 s. The inner Min keeps Pow
        // small for huge counts.
        double s = Math.Min(30, 2 * Math.Pow(2, Math.Min(consecutiveFailures - 1, 6)));
        return TimeSpan.FromSeconds(s);
    }
}
