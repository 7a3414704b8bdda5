/*
 * Polls a cloud service for live delivery updates and applies them to local deliveries. Start runs
 * CheckAsync every 30 seconds, plus once about 10 seconds after starting. Each run opens its own
 * DI scope, reads the cloud URL and API key from system settings, fetches the live entries and
 * applies them one by one, then acknowledges the entries that reached a final status. All errors
 * are swallowed, so polling carries on at the next tick.
 */
using System.Timers;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

public class DeliverySyncBackgroundService : IDeliverySyncBackgroundService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private System.Timers.Timer? _timer;
    private int _isRunning;

    public DeliverySyncBackgroundService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // Calling Start again stops the previous timer before a new one replaces it, so ticks
        // don't double up.
        _timer?.Stop();
        _timer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds) { AutoReset = true };
        _timer.Elapsed += async (_, _) => await CheckAsync();
        _timer.Start();

        // One early run so the first poll doesn't wait the full 30 seconds; the interval timer
        // keeps going on its own.
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(async _ => await CheckAsync());
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private async Task CheckAsync()
    {
        // Timer ticks run on pool threads and the early run can coincide with a tick, so this flag
        // lets only one check run at a time; a check that finds one already running returns
        // instead of waiting.
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settingsApi = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            var cloudApi = scope.ServiceProvider.GetRequiredService<ISyncCloudApiClient>();
            var deliveryApi = scope.ServiceProvider.GetRequiredService<IDeliveryApiClient>();

            var cloudUrl = await settingsApi.GetValueAsync("MobileSync.CloudUrl");
            var apiKey = await settingsApi.GetValueAsync("MobileSync.ApiKey");
            // Without both settings the run ends here, and the finally block still clears the
            // running flag.
            if (string.IsNullOrWhiteSpace(cloudUrl) || string.IsNullOrWhiteSpace(apiKey)) return;

            var entries = await cloudApi.GetLiveDeliveriesAsync(cloudUrl, apiKey);
            foreach (var entry in entries)
            {
                try
                {
                    await deliveryApi.ApplyLiveUpdateAsync(
                        entry.DeliveryId,
                        entry.Status,
                        entry.Latitude,
                        entry.Longitude,
                        entry.CompletedAt,
                        entry.AmountCollected,
                        entry.CollectionPaymentMode,
                        entry.Notes,
                        entry.FailureReason);

                    // Only Delivered and Failed entries are acknowledged, and entries in other
                    // statuses stay unacknowledged. An apply that throws skips the acknowledgement
                    // for that entry, and the loop moves on.
                    if (entry.Status is "Delivered" or "Failed")
                        await cloudApi.AcknowledgeDeliveryLiveEntryAsync(cloudUrl, apiKey, entry.DeliveryId);
                }
                catch { /* continue with next entry */ }
            }
        }
        catch { /* polling errors are ignored */ }
        finally
        {
            Interlocked.Exchange(ref _isRunning, 0);
        }
    }

    public void Dispose() => Stop();
}
