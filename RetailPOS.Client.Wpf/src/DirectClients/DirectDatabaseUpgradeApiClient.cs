/*
 * Implements the database-upgrade client interface with two calls forwarded to the in-process
 * upgrade service: one tests a SQL Server connection string, and the other runs the upgrade while
 * passing the caller's progress reporter and cancellation token through.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// SETUP B-4 — serverless implementation of <see cref="IDatabaseUpgradeApiClient"/>.
/// Delegates directly to the in-process <see cref="IDatabaseUpgradeService"/>.
/// </summary>
public class DirectDatabaseUpgradeApiClient : IDatabaseUpgradeApiClient
{
    private readonly IDatabaseUpgradeService _service;

    public DirectDatabaseUpgradeApiClient(IDatabaseUpgradeService service)
    {
        _service = service;
    }

    public Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(string connectionString,
        CancellationToken ct = default)
        => _service.TestSqlServerConnectionAsync(connectionString, ct);

    /// <summary>
    /// The progress parameter is nullable and is forwarded as is, so a caller that does not need
    /// progress updates can pass null.
    /// </summary>
    public Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress, CancellationToken ct = default)
        => _service.UpgradeToSqlServerAsync(connectionString, progress, ct);
}
