using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace RetailPOS.Network.Diagnostics;

/// <summary>
/// One measurement of the latency to the SQL Server.
/// </summary>
public sealed record LinkSpeedResult(
    /// <summary>The median round-trip time, in milliseconds.</summary>
    double MedianMs,
    /// <summary>The slowest round trip, for telling a steady link apart from one
    /// with the occasional hiccup.</summary>
    double WorstMs,
    /// <summary>How many timed round trips the median was taken over (after the
    /// warm-up one, which is not timed).</summary>
    int Samples,
    /// <summary>The plain verdict shown beside the number.</summary>
    LinkSpeedVerdict Verdict);

/// <summary>
/// How fast the link to the SQL Server is, judged from the measured median
/// round-trip time.
/// </summary>
public enum LinkSpeedVerdict
{
    /// <summary>15 ms or less.</summary>
    Local = 0,
    /// <summary>Fast.</summary>
    Good = 1,
    /// <summary>Fine for sales.</summary>
    Usable = 2,
    /// <summary>Slow: sales still work, reports may take longer.</summary>
    Slow = 3,
}

/// <summary>
/// Measures link speed by timing real <c>SELECT 1</c> round trips to the SQL
/// Server on an already-open connection, so only the network round trip is
/// timed and not the connection setup. <br/>
/// <b>Why a median, not an average:</b> a single slow round trip would skew
/// an average; the median sits on the usual round trip. <br/>
/// The round trip is passed to <see cref="MeasureAsync"/> as a delegate, so the
/// number of round trips, the warm-up, the median maths and the verdict
/// thresholds are testable without a SQL Server.
/// <br/><b>This is only a measurement.</b> It changes nothing.
/// </summary>
public static class LinkSpeed
{
    /// <summary>Converts a median round-trip time, in milliseconds, to a
    /// verdict.</summary>
    public static LinkSpeedVerdict Judge(double medianMs) => medianMs switch
    {
        <= 15 => LinkSpeedVerdict.Local,
        <= 60 => LinkSpeedVerdict.Good,
        <= 150 => LinkSpeedVerdict.Usable,
        _ => LinkSpeedVerdict.Slow,
    };

    /// <summary>
    /// Times <paramref name="samples"/> round trips through
    /// <paramref name="roundTrip"/> and takes the median, after one discarded
    /// warm-up - so a cold first call does not inflate the number. The median,
    /// not a mean, so a single slow round trip is sorted out, not averaged in.
    /// </summary>
    public static async Task<LinkSpeedResult> MeasureAsync(
        Func<CancellationToken, Task> roundTrip, int samples = 15, CancellationToken ct = default)
    {
        // The clamp guarantees at least one sample, so the median index and times[^1] are always
        // valid.
        if (samples < 1) samples = 1;

        // The warm-up, untimed.
        await roundTrip(ct);

        var times = new List<double>(samples);
        var sw = new Stopwatch();
        for (var i = 0; i < samples; i++)
        {
            // Restart on every pass, so each sample times only its own round trip.
            sw.Restart();
            await roundTrip(ct);
            times.Add(sw.Elapsed.TotalMilliseconds);
        }
        // After sorting, the middle element is the median and the last element is the worst.
        times.Sort();
        // An odd count takes the middle element (15 samples: index 7). An even count averages the
        // two middle elements, so 3, 5, 8, 40 gives (5 + 8) / 2 = 6.5.
        var median = times.Count % 2 == 1
            ? times[times.Count / 2]
            : (times[times.Count / 2 - 1] + times[times.Count / 2]) / 2.0;
        var rounded = Math.Round(median, 1);
        // The verdict uses the unrounded median. For example, 15.06 is shown as 15.1 and judged
        // Good, while 15.04 is shown as 15.0 and judged Local.
        return new LinkSpeedResult(rounded, Math.Round(times[^1], 1), times.Count, Judge(median));
    }

    /// <summary>
    /// Opens one <see cref="SqlConnection"/> and times <c>SELECT 1</c> on it
    /// through <see cref="MeasureAsync"/>.
    /// </summary>
    public static async Task<LinkSpeedResult> MeasureSqlServerAsync(
        string connectionString, int samples = 15, CancellationToken ct = default)
    {
        // The connection is opened before any timing, so connection setup is not part of the
        // measured round trips.
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        // The warm-up and every sample reuse this one command on this one connection.
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1";

        async Task RoundTrip(CancellationToken t)
        {
            await cmd.ExecuteScalarAsync(t);
        }

        return await MeasureAsync(RoundTrip, samples, ct);
    }
}
