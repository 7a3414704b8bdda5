using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Admin upgrade from the SQLite edition to the SQL Server edition. The current SQLite database is
/// copied into a chosen SQL Server database. Destructive to the target SQL Server database only.
/// </summary>
public interface IDatabaseUpgradeService
{
    /// <summary>
    /// Checks the target connection string before UpgradeToSqlServerAsync, which is destructive to
    /// that database. Both return the same result type.
    /// </summary>
    Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(string connectionString, CancellationToken ct = default);

    /// <summary>
    /// Copies the selected SQLite database into the target SQL Server. The target is expected to be
    /// empty or newly created.
    /// </summary>
    Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(
        string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress,
        CancellationToken ct = default);
}
