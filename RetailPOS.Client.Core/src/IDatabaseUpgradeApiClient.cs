/*
 * Declares a SQL Server connection test and an upgrade. Both take a connection string and return
 * the same result type.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client-side access to the SQL Server upgrade endpoints.</summary>
public interface IDatabaseUpgradeApiClient
{
    Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(string connectionString, CancellationToken ct = default);

    /// <summary>
    /// The progress parameter has no default, so callers must pass a sink or null explicitly.
    /// </summary>
    Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(
        string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress,
        CancellationToken ct = default);
}
