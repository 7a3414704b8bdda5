namespace RetailPOS.Licensing;

/// <summary>
/// Trial progress of a device. StartedUtc stays null until the trial is armed, Days is the trial
/// length, HighestSeenUtc is the latest clock value seen, and Usage is a per-bucket run counter.
/// </summary>
public sealed record TrialState(
    DateTime? StartedUtc,
    int Days,
    bool EverActivated,
    DateTime HighestSeenUtc,
    IReadOnlyDictionary<string, int> Usage)
{
    /// <summary>
    /// A fresh trial is not yet armed, lasts 7 days, and counts the current clock as the highest
    /// seen.
    /// </summary>
    public static TrialState Fresh(DateTime nowUtc) =>
        new(null, 7, false, nowUtc, new Dictionary<string, int>());
}
