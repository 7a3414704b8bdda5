using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Network.Discovery;
using RetailPOS.Network.Health;
using BrushesOf = System.Windows;

namespace RetailPOS.Client.Wpf.Services.MultiPc;

/// <summary>
/// The always-visible green / amber / red link dot. When the server comes back
/// after being unreachable, the client connection pools are cleared so the next
/// request opens fresh connections.
/// </summary>
/// <remarks>
/// Also carries the terminal heartbeat: at most every 25 seconds, after a
/// successful probe, it records a heartbeat with the latency. Only runs against
/// SQL Server.
/// </remarks>
public sealed partial class ConnectionMonitorService : ObservableObject, IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly UserSessionService _session;
    private readonly ConnectionStateTracker _tracker = new();
    private CancellationTokenSource? _cts;
    private string? _connectionString;
    private string? _localIp;

    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private BrushesOf.Media.Brush statusBrush = BrushesOf.Media.Brushes.Gray;
    [ObservableProperty] private bool isDown;
    [ObservableProperty] private string? changeNotice;

    public ConnectionMonitorService(IServiceScopeFactory scopes, UserSessionService session)
    {
        _scopes = scopes;
        _session = session;
    }

    /// <summary>Begin watching. No-op for SQLite, or when already running.</summary>
    public void Start(string? connectionString, DatabaseProvider provider)
    {
        // Runs at most once per instance at a time; Dispose clears _cts, so Start may begin a new
        // loop after it.
        if (provider != DatabaseProvider.SqlServer || _cts is not null) return;
        _connectionString = connectionString;
        _localIp = LocalAddresses.Get().FirstOrDefault()?.ToString();
        ChangeNotice = ServerRelocator.LastChangeNotice;
        IsVisible = true;
        // Paints the tracker's current state right away, so the dot shows before the first probe
        // finishes.
        Apply(_tracker.Current);
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var lastHeartbeat = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // Read before the probe, so it reflects the state this probe may be recovering from.
            var wasDown = _tracker.Failures >= _tracker.RedAfterFailures;
            var latency = await PingAsync(ct);
            LinkStatus status;
            if (latency is int ms)
            {
                // Coming back from red: the old pooled connections are dead — clear
                // them before handing the probe status over, so the next request
                // opens fresh.
                if (wasDown) SqlConnection.ClearAllPools();

                status = _tracker.ReportSuccess(ms);
                // lastHeartbeat starts at MinValue, so the first success always sends one. With
                // the 10 s poll, later heartbeats go out on about every third success.
                if (DateTime.UtcNow - lastHeartbeat > TimeSpan.FromSeconds(25))
                {
                    lastHeartbeat = DateTime.UtcNow;
                    await HeartbeatAsync(ms, ct);
                }
            }
            else
            {
                status = _tracker.ReportFailure();
            }

            Apply(status);
            // && binds tighter than ||. So Green, or Amber with no failures (slow or connecting),
            // polls every 10 s. Anything else backs off by failure count.
            var delay = status.State == LinkState.Green || status.State == LinkState.Amber && status.ConsecutiveFailures == 0
                ? TimeSpan.FromSeconds(10)
                : ConnectionStateTracker.NextDelay(status.ConsecutiveFailures);
            // Cancellation during the wait ends the loop quietly.
            try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// One cheap round trip: connect + SELECT 1, with short timeouts and no
    /// connect retries. Returns the elapsed milliseconds, or null on any failure.
    /// </summary>
    private async Task<int?> PingAsync(CancellationToken ct)
    {
        try
        {
            // Overrides any timeouts in the stored string, so an unreachable server fails within
            // about 5 s instead of the default 15 s and is never retried inside one probe.
            var builder = new SqlConnectionStringBuilder(_connectionString)
            {
                ConnectTimeout = 5,
                ConnectRetryCount = 0
            };
            // Started before OpenAsync, so the latency covers connect plus query.
            var sw = Stopwatch.StartNew();
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand("SELECT 1", conn) { CommandTimeout = 5 };
            await cmd.ExecuteScalarAsync(ct);
            return (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            // Any exception, cancellation included, counts as one failed probe.
            return null;
        }
    }

    private async Task HeartbeatAsync(int latencyMs, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var api = scope.ServiceProvider.GetRequiredService<ITerminalApiClient>();
            await api.RecordHeartbeatAsync(
                _session.TerminalId,
                MultiPcStore.AppVersion,
                _localIp,
                latencyMs,
                ct);
        }
        catch
        {
            // Heartbeats are best-effort — never disturb the monitor.
        }
    }

    private void Apply(LinkStatus s)
    {
        void Set()
        {
            // Amber with no failures and no latency is the initial state before any probe has
            // answered.
            string text = s.State switch
            {
                LinkState.Green => string.Format(Tr("Net.Link.Green", "Server connected ({0} ms)"), s.LatencyMs),
                LinkState.Amber when s.ConsecutiveFailures == 0 && s.LatencyMs is null
                    => Tr("Net.Link.Connecting", "Connecting to the server..."),
                LinkState.Amber when s.ConsecutiveFailures == 0 => string.Format(Tr("Net.Link.Slow", "Server slow ({0} ms)"), s.LatencyMs),
                LinkState.Amber => Tr("Net.Link.Unstable", "Connection unstable - retrying..."),
                _ => Tr("Net.Link.Red", "Server unreachable - your sale stays on screen; save again when this turns green")
            };
            StatusText = text;
            var brush = s.State switch
            {
                LinkState.Green => new BrushesOf.Media.SolidColorBrush(BrushesOf.Media.Color.FromRgb(0x22, 0xA0, 0x5A)),
                LinkState.Amber => new BrushesOf.Media.SolidColorBrush(BrushesOf.Media.Color.FromRgb(0xE0, 0x9A, 0x1A)),
                _ => new BrushesOf.Media.SolidColorBrush(BrushesOf.Media.Color.FromRgb(0xD6, 0x3A, 0x3A))
            };
            StatusBrush = brush;
            IsDown = s.State == LinkState.Red;
        }
        // Apply is called from the background loop. Property changes are marshalled to the UI
        // thread without waiting. With no Application they run inline.
        var dispatcher = BrushesOf.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Set();
        else dispatcher.BeginInvoke(Set);
    }

    /// <summary>Resolve a network key from the localization service, falling back when it is missing.</summary>
    private static string Tr(string key, string fallback)
    {
        var loc = LocalizationService.Current;
        if (loc is null) return fallback;
        var value = loc[key];
        // A lookup that returns the key itself is treated as a missing entry.
        return value == key ? fallback : value;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts = null;
    }
}
