using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using System.Net.Http.Json;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Client-side background timer for automation that should run while the terminal is open.
/// Actual calculation/posting still goes through the server API.
/// </summary>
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
        // Start may be called again. The previous timer is stopped, and its handler no longer
        // fires.
        _timer?.Stop();
        // Checks repeat every 4 hours while the terminal runs.
        _timer = new System.Timers.Timer(TimeSpan.FromHours(4).TotalMilliseconds)
        {
            AutoReset = true
        };
        // Elapsed fires on a thread-pool thread. RunChecksAsync catches everything, so no
        // exception escapes this async handler.
        _timer.Elapsed += async (_, _) => await RunChecksAsync();
        _timer.Start();
        // The first run comes 2 minutes after Start instead of waiting 4 hours. Stop does not
        // cancel this delayed run.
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
        try
        {
            // Each run gets a fresh scope, so scoped API clients are not reused across runs.
            using var scope = _scopeFactory.CreateScope();
            var automationApi = scope.ServiceProvider.GetRequiredService<IAutomationApiClient>();
            // These three calls run in order. A failure in any of them skips the rest, including
            // the routine calls below.
            await automationApi.RunMonthlyAutomationAsync(false);
            await automationApi.RunDailyChecksAsync();
            var pumpOperationsApi = scope.ServiceProvider.GetRequiredService<IPumpOperationsApiClient>();
            await pumpOperationsApi.SendDailySummaryIfDueAsync();
            // Each routine call is wrapped on its own, so one failing does not skip the others.
            try { await scope.ServiceProvider.GetRequiredService<IPumpRoutineApiClient>().SendDueRemindersAsync(false); } catch { /* retried next cycle */ }
            try { await scope.ServiceProvider.GetRequiredService<IPumpRoutineApiClient>().PostDueRecurringExpensesAsync(); } catch { /* retried next cycle */ }
            try { await scope.ServiceProvider.GetRequiredService<IPumpRoutineApiClient>().SendServiceRemindersAsync(); } catch { /* retried next cycle */ }
        }
        catch
        {
            // Silent failures are intentional — the timer retries on the next cycle.
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
