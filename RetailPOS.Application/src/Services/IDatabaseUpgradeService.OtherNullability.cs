using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Live data migration from embedded SQLite into SQL Server. Validates a
/// candidate connection string, then copies the data into the new database,
/// reporting progress as it goes.
/// </summary>
public interface IDatabaseUpgradeService
{
    /// <summary>
    /// Only checks that the connection string can be used; no data is copied, so it can run before
    /// an upgrade is confirmed.
    /// </summary>
    Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(
        string connectionString, CancellationToken ct = default);

    /// <summary>
    /// Progress goes to the supplied reporter while the copy runs; the result DTO carries the final
    /// outcome.
    /// </summary>
    Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(
        string connectionString,
        IProgress<DatabaseUpgradeProgressDto> progress,
        CancellationToken ct = default);
}
