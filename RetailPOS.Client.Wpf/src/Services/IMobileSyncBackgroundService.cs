namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Owned by the WPF client. Publishes a per-mutation snapshot from
/// repository callsites (SalesInvoiceRepository.Add etc.) to the middle
/// layer so a phone polling at third-second cadence sees the operation
/// within ~3-4s instead of the up-to-24h reconcile cycle.
///
/// Transport choice: plain JSON POST, not MQTT.
///
/// Start/Stop are idempotent and resilient: no-op when the device is
/// unregistered or CloudSyncEmail/Url are empty, so we can wire this
/// into App.OnStartup unconditionally without nag-dialog risk on a
/// fresh install.
/// </summary>
public interface IMobileSyncBackgroundService
{
    /// <summary>
    /// Start is safe to call unconditionally at startup; it does nothing when sync is not
    /// configured.
    /// </summary>
    void Start();
    /// <summary>
    /// Stop is idempotent, so calling it twice or before Start does no harm.
    /// </summary>
    void Stop();

    /// <summary>
    /// Raised by the background-event-journal drain loop after each
    /// pump with the post-pump queue depth (pending + failed). The
    /// footer's Tablets tile binds to this so the count is live
    /// instead of stuck at the Startup-time snapshot.
    /// </summary>
    event System.Action<int>? PendingCountChanged;
}
