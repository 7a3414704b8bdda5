/*
 * Reports pending items through IFbrIntegrationService on a timer: after an initial delay,
 * ExecuteAsync alternates one sweep with a fixed pause until the host stops, and cancellation ends
 * the loop quietly.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

public sealed class FbrReportingHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _firstDelay;

    public FbrReportingHostedService(IServiceScopeFactory scopeFactory)
        : this(scopeFactory, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1)) { }

    internal FbrReportingHostedService(IServiceScopeFactory scopeFactory, TimeSpan interval, TimeSpan firstDelay)
    {
        _scopeFactory = scopeFactory;
        _interval = interval;
        _firstDelay = firstDelay;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(_firstDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunOnceAsync(stoppingToken);
                // The pause starts after each sweep ends, so sweeps never overlap; by default the
                // first runs after one minute, then every five minutes plus sweep time.
                await Task.Delay(_interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>One sweep. Internal so it can be driven directly. A failure other than
    /// cancellation never escapes; the sweep then reports zero.</summary>
    internal async Task<int> RunOnceAsync(CancellationToken ct)
    {
        // Cancellation is rethrown so ExecuteAsync stops; other failures are swallowed so one bad
        // sweep doesn't stop the service.
        try
        {
            // A fresh scope per sweep disposes scoped dependencies when that sweep ends.
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IFbrIntegrationService>();
            return await svc.ReportPendingAsync(ct);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return 0;
        }
    }
}
