namespace RetailPOS.Network.ServerSetup;

/// <summary>Where the controller writes its plain-text log, one line per
/// write. The seam lets a test assert on what was written.</summary>
public interface IChangeLog
{
    /// <summary>
    /// Each call writes exactly one log line.
    /// </summary>
    void Write(string line);
}

/// <summary>The SQL Server admin operations the controller uses: checking
/// sysadmin membership, running a statement and reading one value.
/// <see cref="ISqlAdminFactory.ConnectAsync"/> opens one; a test can
/// substitute it without a real
/// <see cref="Microsoft.Data.SqlClient.SqlConnection"/>.</summary>
public interface ISqlAdmin : IAsyncDisposable
{
    /// <summary>
    /// Reports whether the connected login is a member of sysadmin.
    /// </summary>
    Task<bool> IsSysAdminAsync(CancellationToken ct = default);
    /// <summary>
    /// Runs a statement for its effect only; no result comes back.
    /// </summary>
    Task ExecuteAsync(string sql, CancellationToken ct = default);

    /// <summary>Runs a single-value query and gives back the first column of
    /// its first row (or null if there is none).</summary>
    Task<object?> ScalarAsync(string sql, CancellationToken ct = default);
}

/// <summary>Opens an <see cref="ISqlAdmin"/> for the named instance with the
/// given credentials.</summary>
public interface ISqlAdminFactory
{
    /// <summary>
    /// The returned admin is an IAsyncDisposable, so the caller owns it and must dispose it.
    /// </summary>
    Task<ISqlAdmin> ConnectAsync(
        string instanceName, SqlAdminCredentials credentials, CancellationToken ct = default);
}
