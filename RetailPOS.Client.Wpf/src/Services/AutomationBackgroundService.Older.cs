/*
 * Runs the monthly automation, the daily checks and the pump daily summary every four hours, plus
 * once two minutes after Start, each run in a fresh DI scope.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

public class AutomationBackgroundService : IAutomationBackgroundService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private System.Timers.Timer? _timer;

    public AutomationBackgroundService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void Start()
    {
        // Stops a timer left by an earlier Start so two schedules don't both fire.
        _timer?.Stop();
        _timer = new System.Timers.Timer(TimeSpan.FromHours(4).TotalMilliseconds);
        _timer.AutoReset = true;
        _timer.Elapsed += async (_, _) => await RunChecksAsync();
        _timer.Start();

        // Stop does not cancel this delayed run, so it still happens within those two minutes.
        _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(async _ => await RunChecksAsync());
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private async Task RunChecksAsync()
    {
        // A failure skips the later steps for this run only; the next tick tries again.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var automationApi = scope.ServiceProvider.GetRequiredService<IAutomationApiClient>();

            await automationApi.RunMonthlyAutomationAsync(false);
            await automationApi.RunDailyChecksAsync();
            await scope.ServiceProvider.GetRequiredService<IPumpOperationsApiClient>().SendDailySummaryIfDueAsync();
        }
        catch { }
    }

    public void Dispose() => Stop();
}
