/*
 * Polls a cloud service for live delivery updates and replays them into the local delivery
 * records. Start arms a repeating 30 s timer and also schedules a one-off check 10 s later; both
 * paths go through CheckAsync, which an interlocked flag limits to one run at a time. Each run
 * opens a fresh DI scope, reads the cloud URL and API key from system settings, and pulls the
 * entries. It applies each entry locally and acknowledges only the finished ones. Stop and Dispose
 * tear the timer down.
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
        _timer?.Stop();
        // Poll every 30 s.
        _timer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds)
        {
            AutoReset = true
        };
        _timer.Elapsed += async (_, _) => await CheckAsync();
        _timer.Start();

        // First sync 10 s after start, in background without blocking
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
        // Only the caller that flips the flag from 0 to 1 goes on. An overlapping tick returns
        // here, before the try, so its finally cannot clear the flag of the call that is still
        // running.
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settingsApi = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            var cloudApi = scope.ServiceProvider.GetRequiredService<ISyncCloudApiClient>();
            var deliveryApi = scope.ServiceProvider.GetRequiredService<IDeliveryApiClient>();

            var cloudUrl = await settingsApi.GetValueAsync("MobileSync.CloudUrl");
            var apiKey = await settingsApi.GetValueAsync("MobileSync.ApiKey");

            // If either setting is blank, sync is not set up and the cycle ends quietly.
            if (string.IsNullOrWhiteSpace(cloudUrl) || string.IsNullOrWhiteSpace(apiKey))
                return;

            List<DeliveryLiveEntryResponse> entries;
            try
            {
                entries = await cloudApi.GetLiveDeliveriesAsync(cloudUrl, apiKey);
            }
            catch
            {
                return;
            }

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

                    // Only terminal statuses are acknowledged, so in-progress deliveries keep
                    // coming back and are applied again each cycle. A failed apply skips the
                    // acknowledgement, which leaves the entry in place for the next cycle.
                    if (entry.Status is "Delivered" or "Failed")
                    {
                        await cloudApi.AcknowledgeDeliveryLiveEntryAsync(cloudUrl, apiKey, entry.DeliveryId);
                    }
                }
                catch
                {
                    // Skip individual entry; retry next cycle
                }
            }
        }
        catch
        {
            // Silent background failure
        }
        finally
        {
            Interlocked.Exchange(ref _isRunning, 0);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
