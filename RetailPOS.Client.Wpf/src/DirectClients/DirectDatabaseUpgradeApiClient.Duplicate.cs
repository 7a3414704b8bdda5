using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Phase 36 / SQLite upgrade: direct in-process binding for the database
/// upgrade wizard. This class just forwards the calls to the service.
/// </summary>
public class DirectDatabaseUpgradeApiClient : IDatabaseUpgradeApiClient
{
    /// <summary>
    /// Forwards upgrade calls. The progress reporter may be null, and it is passed along as is so
    /// the service decides what to report.
    /// </summary>
    private readonly IDatabaseUpgradeService _service;

    public DirectDatabaseUpgradeApiClient(IDatabaseUpgradeService service)
    {
        _service = service;
    }

    /// <summary>
    /// Gives the caller a way to check a connection string before starting the upgrade with that
    /// same string.
    /// </summary>
    public Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(string connectionString, CancellationToken ct = default)
        => _service.TestSqlServerConnectionAsync(connectionString, ct);

    public Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(
        string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress,
        CancellationToken ct = default)
        => _service.UpgradeToSqlServerAsync(connectionString, progress, ct);
}
