using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Background hourly check — if "Auto-sync hourly" is enabled and unsynced offline sales
/// exist in the cloud, the pending count is raised through <see cref="PendingCountChanged"/>.
/// <para>
/// App-lifetime singleton: uses IServiceScopeFactory to open a fresh DI scope per check so the
/// scoped HTTP clients resolve correctly even outside a UI navigation scope.
/// </para>
/// </summary>
public class MobileSyncBackgroundService : IMobileSyncBackgroundService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private System.Timers.Timer? _timer;

    /// <summary>Fires on a background thread when pending count changes. Consumers must dispatch to UI thread.</summary>
    public event Action<int>? PendingCountChanged;

    public MobileSyncBackgroundService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // Calling Start again stops the previous timer, but its Elapsed handler stays attached to
        // the old instance, which is replaced and never disposed here.
        _timer?.Stop();
        // The first timed check runs one hour after Start, and AutoReset repeats it every hour
        // after that.
        _timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) { AutoReset = true };
        // Async void handler: CheckAsync catches its own failures, so nothing escapes onto the
        // timer thread.
        _timer.Elapsed += async (_, _) => await CheckAsync();
        _timer.Start();

        // Initial check 30 s after app launch — avoids slowing down startup
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(async _ => await CheckAsync());
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private async Task CheckAsync()
    {
        try
        {
            // A new scope per check keeps scoped clients from living as long as this singleton,
            // and disposing it releases them at the end of each check.
            using var scope = _scopeFactory.CreateScope();
            var settingsApi = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            var cloudApi = scope.ServiceProvider.GetRequiredService<ISyncCloudApiClient>();

            // Respect the auto-sync toggle
            var autoSync = await settingsApi.GetValueAsync("MobileSync.AutoSyncHourly");
            // Only the exact lowercase "true" enables the check; null, "True" or any other value
            // skips it.
            if (autoSync != "true") return;

            var cloudUrl = await settingsApi.GetValueAsync("MobileSync.CloudUrl");
            var adminSecret = await settingsApi.GetValueAsync("MobileSync.AdminSecret");
            // Without both a cloud address and a secret there is nothing to query, so no count is
            // raised.
            if (string.IsNullOrWhiteSpace(cloudUrl) || string.IsNullOrWhiteSpace(adminSecret)) return;

            var entries = await cloudApi.GetPendingEntriesAsync(cloudUrl, adminSecret);
            // Raised on every successful check, including a zero count, not only when the number
            // differs from the last one.
            PendingCountChanged?.Invoke(entries.Count);
        }
        catch
        {
            // Background check — silently ignore all failures
        }
    }

    public void Dispose() => Stop();
}
