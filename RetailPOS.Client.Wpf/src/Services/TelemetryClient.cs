/*
 * Reports this station's device details, business type, demo state and aggregate sales and
 * purchase totals to a remote check-in endpoint, and turns the licence status in the reply into an
 * enforcement decision. CheckInAsync reads two settings, then gets totals from
 * GatherBusinessStatsAsync, which opens its own DI scope. It posts the data as snake_case JSON.
 * When the reply carries a status, it stores it in LastKnownLicenseStatus and raises
 * DecisionReceived. StartBackgroundReporting repeats the check-in on a fixed four-hour cycle, and
 * every failure path ends silently.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RetailPOS.Domain.Enums;
using RetailPOS.Licensing;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

namespace RetailPOS.Client.Wpf.Services;

public class TelemetryClient
{
    public const string TelemetryBaseUrl = "https://license.posvendor.example";

    public const string TelemetrySharedSecret = "YOUR-TELEMETRY-SHARED-SECRET";

    private static readonly TimeSpan ReportInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// Shared by all instances; the ten-second timeout bounds each request, and a timeout surfaces
    /// as an exception that CheckInAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Maps names such as TotalSalesAmount to total_sales_amount on the way out, and reads
    /// license_status back into LicenseStatus.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly LicenseGateService _licenseGate;
    private readonly BusinessModeContext _businessMode;
    private readonly TrialService _trial;
    private readonly ScopedSettingsClient _settings;
    private readonly IServiceScopeFactory _scopeFactory;

    public TelemetryClient(LicenseGateService licenseGate, BusinessModeContext businessMode, TrialService trial, ScopedSettingsClient settings, IServiceScopeFactory scopeFactory)
    {
        _licenseGate = licenseGate;
        _businessMode = businessMode;
        _trial = trial;
        _settings = settings;
        _scopeFactory = scopeFactory;
    }

    public bool IsConfigured => !TelemetryBaseUrl.Contains("REPLACE-ME");

    /// <summary>
    /// Null until a check-in returns a status; it is only overwritten, never cleared, so it keeps
    /// the latest reported value.
    /// </summary>
    public string? LastKnownLicenseStatus { get; private set; }

    /// <summary>
    /// When the check-in runs inside StartBackgroundReporting's loop, this fires on a thread-pool
    /// thread, so UI handlers must marshal to the dispatcher.
    /// </summary>
    public event Action<EnforcementDecision>? DecisionReceived;

    /// <summary>
    /// Not read anywhere in this class; it is exposed for display by callers.
    /// </summary>
    public static string DisclosureText => "This installation periodically reports installation and usage information to QuadeLia to support your account: " + "device, software version, business type, demo/licensed status, and aggregate sales/purchase " +
               "totals (total amounts and invoice counts - not individual transactions, customers, or products).";

    /// <summary>
    /// Only "suspended" and "revoked" carry a message; any other status, including null, maps to
    /// Active with no message.
    /// </summary>
    public static EnforcementDecision DecisionFor(string? licenseStatus) => licenseStatus switch
    {
        "suspended" => new EnforcementDecision(EnforcementState.ReadOnly, "This station has been suspended by QuadeLia. " + "New sales are disabled; reports and exports still work. " + "Contact QuadeLia (555-0100) to resolve.", 0),
        "revoked" => new EnforcementDecision(EnforcementState.Locked, "This station's licence has been revoked by QuadeLia. " + "Contact QuadeLia (555-0100) to resolve.", 0),
        _ => new EnforcementDecision(EnforcementState.Active, null, 0)
    };

    /// <summary>
    /// Non-success responses and replies without a status return early, leaving
    /// LastKnownLicenseStatus and listeners untouched.
    /// </summary>
    public async Task CheckInAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return;

        // The settings reads, stats query, POST and deserialisation share one try, so cancellation
        // or any exception ends the check-in with no state change.
        try
        {
            var businessName = await _settings.GetValueAsync("General.BusinessName", ct);
            var currencyCode = await _settings.GetValueAsync("General.CurrencyCode", ct);

            var stats = await GatherBusinessStatsAsync(ct);

            // Blank or whitespace business name and currency are sent as null rather than as empty
            // strings.
            var request = new TelemetryCheckIn(
                AppSecret: TelemetrySharedSecret,
                DeviceFingerprint: _licenseGate.GetDeviceFingerprint(),
                MachineName: Environment.MachineName,
                OsVersion: Environment.OSVersion.VersionString,
                AppVersion: LicenseEnforcementService.CurrentVersion,
                Product: "QuadeLia",
                BusinessType: _businessMode.CurrentType.ToString(),
                IsDemo: _trial.IsDemo,
                BusinessName: string.IsNullOrWhiteSpace(businessName) ? null : businessName,
                DatabaseName: stats.DatabaseName,
                CurrencyCode: string.IsNullOrWhiteSpace(currencyCode) ? null : currencyCode,
                TotalSalesAmount: stats.TotalSalesAmount,
                TotalSalesInvoices: stats.TotalSalesInvoices,
                TotalPurchaseAmount: stats.TotalPurchaseAmount,
                TotalPurchaseInvoices: stats.TotalPurchaseInvoices);

            var response = await Http.PostAsJsonAsync($"{TelemetryBaseUrl}/api/checkin", request, WireOptions, ct);
            if (!response.IsSuccessStatusCode) return;

            var body = await response.Content.ReadFromJsonAsync<TelemetryCheckInResponse>(WireOptions, ct);
            if (body?.LicenseStatus is null) return;

            LastKnownLicenseStatus = body.LicenseStatus;
            // Raised on every check-in that returns a status, even an unchanged one, so handlers
            // must tolerate repeats; for example, "suspended" yields a ReadOnly decision.
            DecisionReceived?.Invoke(DecisionFor(body.LicenseStatus));
        }
        catch
        {
            // Telemetry is best-effort; failures are swallowed.
        }
    }

    /// <summary>
    /// A fresh scope creates and disposes the DbContext per call. If any query fails, the result
    /// has a null database name and zero totals, so the check-in still goes out.
    /// </summary>
    private async Task<BusinessStats> GatherBusinessStatsAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            // Sales count only Posted invoices, while purchases count every status except
            // Cancelled.
            var salesQuery = db.SalesInvoices.Where(i => i.Status == SalesInvoiceStatus.Posted);
            var purchaseQuery = db.PurchaseInvoices.Where(i => i.Status != PurchaseInvoiceStatus.Cancelled);

            // The cast to decimal? lets an empty set sum to null, which then becomes 0m.
            var totalSales = await salesQuery.SumAsync(i => (decimal?)i.NetTotal, ct) ?? 0m;
            // Each total and count is a separate query, so they can disagree if invoices change
            // between them.
            var salesCount = await salesQuery.CountAsync(ct);
            var totalPurchases = await purchaseQuery.SumAsync(i => (decimal?)i.TotalAmount, ct) ?? 0m;
            var purchaseCount = await purchaseQuery.CountAsync(ct);

            var dbConnection = db.Database.GetDbConnection();
            // For SQLite the name is the data source's file name, e.g. C:\data\pos.db is reported
            // as "SQLite (pos.db)"; other providers report the connection's Database value.
            var isSqlite = (db.Database.ProviderName ?? "").Contains("Sqlite");
            var dbName = isSqlite
                ? $"SQLite ({Path.GetFileName(dbConnection.DataSource)})"
                : dbConnection.Database;

            return new BusinessStats(dbName, totalSales, salesCount, totalPurchases, purchaseCount);
        }
        catch
        {
            return new BusinessStats(null, 0m, 0, 0m, 0);
        }
    }

    public void StartBackgroundReporting()
    {
        // Fire-and-forget: the task is discarded, takes no cancellation token and loops forever,
        // so each call starts another independent loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await CheckInAsync();
                }
                catch
                {
                    // Ignore exceptions to keep loop running
                }

                // The delay follows each check-in, so the first report goes out at once and each
                // later one starts four hours after the previous one finished.
                await Task.Delay(ReportInterval);
            }
        });
    }
}

/// <summary>
/// Serialised with WireOptions, so every property name goes out in snake_case.
/// </summary>
internal record TelemetryCheckIn(
    string AppSecret,
    string DeviceFingerprint,
    string MachineName,
    string OsVersion,
    string AppVersion,
    string Product,
    string BusinessType,
    bool IsDemo,
    string? BusinessName,
    string? DatabaseName,
    string? CurrencyCode,
    decimal TotalSalesAmount,
    int TotalSalesInvoices,
    decimal TotalPurchaseAmount,
    int TotalPurchaseInvoices);

/// <summary>
/// ServerTime is deserialised but not read in this class.
/// </summary>
internal record TelemetryCheckInResponse(
    string LicenseStatus,
    DateTime? ServerTime);
