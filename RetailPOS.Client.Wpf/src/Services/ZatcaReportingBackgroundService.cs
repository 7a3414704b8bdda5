/*
 * Sends pending reports through IZatcaApiClient on three triggers: a five-minute repeating timer,
 * a one-off run a minute after Start, and a run two seconds after each ZatcaReportingSignal
 * request. ReportAsync allows only one pass at a time. A trigger that arrives during a pass sets a
 * flag, and the running pass then loops again.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Client.Wpf.Services;
public class ZatcaReportingBackgroundService : IZatcaReportingBackgroundService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private System.Timers.Timer? _timer;
    private int _running;
    private int _rerun;

    public ZatcaReportingBackgroundService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // Unsubscribing first keeps repeated Start calls from attaching the handler twice.
        ZatcaReportingSignal.Requested -= OnWakeRequested;
        ZatcaReportingSignal.Requested += OnWakeRequested;
        _timer?.Stop();
        _timer = new System.Timers.Timer(TimeSpan.FromMinutes(5).TotalMilliseconds)
        {
            AutoReset = true
        };
        _timer.Elapsed += async (_, _) => await ReportAsync();
        _timer.Start();

        _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(async _ => await ReportAsync());
    }

    private void OnWakeRequested()
    {
        _ = Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(async _ => await ReportAsync());
    }

    public void Stop()
    {
        ZatcaReportingSignal.Requested -= OnWakeRequested;
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private async Task ReportAsync()
    {
        // A caller that finds a pass already running only sets the rerun flag and returns, so
        // overlapping triggers fold into one extra pass.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            Interlocked.Exchange(ref _rerun, 1);
            return;
        }

        try
        {
            do
            {
                // The flag is cleared before the work, so any request that arrives during this
                // pass causes another iteration.
                Interlocked.Exchange(ref _rerun, 0);
                try
                {
                    // Each pass creates a new scope, so the client gets its own scoped
                    // dependencies, and they are disposed when the pass ends.
                    using var scope = _scopeFactory.CreateScope();
                    var zatcaClient = scope.ServiceProvider.GetRequiredService<IZatcaApiClient>();
                    await zatcaClient.ReportPendingAsync();
                }
                catch
                {
                    // Transient environment errors (network, ZATCA endpoint) are retried in the next cycle.
                }
            } while (Interlocked.CompareExchange(ref _rerun, 0, 1) == 1);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public void Dispose()
    {
        Stop();

    }
}
