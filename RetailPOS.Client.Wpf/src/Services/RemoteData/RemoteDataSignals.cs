namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Events for the live screens on a remote laptop.</summary>
public static class RemoteDataSignals
{
    /// <summary>Raised after entries are queued locally, so screens that keep local lookup lists can refresh.</summary>
    public static event Action<OutboxItem>? Queued;
    /// <summary>
    /// Handlers run synchronously on the queueing thread, after the row is committed.
    /// </summary>
    internal static void RaiseQueued(OutboxItem item) => Queued?.Invoke(item);

    /// <summary>Raised after each copy cycle, so remote list screens and totals can refresh while open.</summary>
    public static event Action? CopyUpdated;
    /// <summary>
    /// Also clears RemotePolicyCache, so the policy is reread after each copy.
    /// </summary>
    public static void RaiseCopyUpdated() => CopyUpdated?.Invoke();
}
