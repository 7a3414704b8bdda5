namespace RetailPOS.Licensing;

public enum TrialPhase
{
    /// <summary>The trial has not been started on this device yet.</summary>
    NotStarted,
    Running,
    Expired,
    /// <summary>The device has been activated — the trial no longer applies.</summary>
    NotEligible,
}

/// <summary>
/// The trial timer/usage state for one device. Pure data —
/// <see cref="TrialPolicy"/> decides transitions over it so they are unit-testable
/// without ever touching files, the clock, or the UI.
/// </summary>
public sealed record TrialState(
    DateTime? StartedUtc,
    int Days,
    bool EverActivated,
    DateTime HighestSeenUtc,
    IReadOnlyDictionary<string, int> Usage)
{
    public static TrialState Fresh(DateTime nowUtc) =>
        new(null, TrialPolicy.DefaultDays, EverActivated: false, nowUtc, new Dictionary<string, int>());
}

public sealed record TrialDecision(TrialPhase Phase, int DaysLeft, DateTime? EndsAtUtc)
{
    public bool IsRunning => Phase == TrialPhase.Running;
}

/// <summary>
/// Pure trial/countdown decision logic — no file I/O, registry, or UI. Callers
/// pass "now" explicitly so every rule here is deterministically unit-testable.
/// Clock rollback: the effective "now" used for countdown math is the HIGHEST
/// time the app has ever observed for this device, so temporarily moving the
/// system clock backwards can never grant extra trial days.
/// </summary>
public static class TrialPolicy
{
    public const int DefaultDays = 7;

    /// <summary>
    /// The clock value actually used for trial math: whichever is later — the
    /// real wall clock, or the highest time this device has ever observed.
    /// </summary>
    public static DateTime EffectiveNow(TrialState state, DateTime nowUtc)
        => nowUtc >= state.HighestSeenUtc ? nowUtc : state.HighestSeenUtc;

    public static TrialDecision Decide(TrialState state, DateTime nowUtc)
    {
        // Activation wins over every other field: an activated device never re-enters the trial
        // even if StartedUtc is cleared.
        if (state.EverActivated)
            return new(TrialPhase.NotEligible, 0, null);

        if (state.StartedUtc is null)
            return new(TrialPhase.NotStarted, state.Days, null);

        var endsAtUtc = state.StartedUtc.Value.AddDays(state.Days);
        var effectiveNow = EffectiveNow(state, nowUtc);

        // Reaching the end instant counts as expired, so DaysLeft is never reported as zero while
        // Running.
        if (effectiveNow >= endsAtUtc)
            return new(TrialPhase.Expired, 0, endsAtUtc);

        // Partial days round up: with 6.2 days remaining this gives 7. Max(1, …) keeps a Running
        // trial from showing 0.
        var daysLeft = (int)Math.Ceiling((endsAtUtc - effectiveNow).TotalDays);
        return new(TrialPhase.Running, Math.Max(1, daysLeft), endsAtUtc);
    }

    /// <summary>
    /// Idempotent: once started or activated, calling again keeps the original start, so restarting
    /// the app cannot reset the countdown.
    /// </summary>
    public static TrialState Begin(TrialState state, DateTime nowUtc)
        => state.EverActivated || state.StartedUtc is not null
            ? state
            : state with { StartedUtc = nowUtc, HighestSeenUtc = EffectiveNow(state, nowUtc) };

    public static TrialState MarkActivated(TrialState state) => state with { EverActivated = true };

    /// <summary>
    /// Record the latest observed wall-clock value (monotonic-max). Used as the
    /// clock-rollback reference point — see <see cref="EffectiveNow"/>.
    /// </summary>
    public static TrialState Touch(TrialState state, DateTime nowUtc)
        => nowUtc > state.HighestSeenUtc ? state with { HighestSeenUtc = nowUtc } : state;

    public static TrialState AddUsage(TrialState state, string key, int amount = 1)
    {
        // Copies into a new case-insensitive dictionary so the input state is never mutated and
        // "Sales" and "sales" share one counter.
        var usage = new Dictionary<string, int>(state.Usage, StringComparer.OrdinalIgnoreCase);
        usage[key] = usage.GetValueOrDefault(key) + amount;
        return state with { Usage = usage };
    }

    /// <summary>
    /// Combines two states for the same device that arrived from different
    /// sources. Monotonic rules only: the earliest start, the highest observed
    /// time and usage counters, and activation if either side saw it.
    /// </summary>
    public static TrialState Merge(TrialState a, TrialState b)
    {
        // A null start means not started, so the non-null side wins; otherwise the earlier start
        // keeps the trial from being extended.
        var startedUtc = a.StartedUtc is null
            ? b.StartedUtc
            : b.StartedUtc is null
                ? a.StartedUtc
                : (a.StartedUtc < b.StartedUtc ? a.StartedUtc : b.StartedUtc);

        var usage = new Dictionary<string, int>(a.Usage, StringComparer.OrdinalIgnoreCase);
        // Usage takes the per-key maximum rather than the sum, so merging the same state twice
        // does not double counts.
        foreach (var (key, value) in b.Usage)
            usage[key] = Math.Max(usage.GetValueOrDefault(key), value);

        return new TrialState(
            startedUtc,
            startedUtc == a.StartedUtc ? a.Days : b.Days,
            a.EverActivated || b.EverActivated,
            a.HighestSeenUtc > b.HighestSeenUtc ? a.HighestSeenUtc : b.HighestSeenUtc,
            usage);
    }
}
