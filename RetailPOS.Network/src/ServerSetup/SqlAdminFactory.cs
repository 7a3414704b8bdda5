/*
 * Opens a connection to the master database of the local default or named instance, using Windows
 * or SQL authentication as the credentials say. It hands back a private wrapper that runs
 * statements and scalar queries on that one open connection until it is disposed.
 */
namespace RetailPOS.Network.ServerSetup;

using Microsoft.Data.SqlClient;

/// <summary>
/// Connects to the local SQL Server instance as whoever is running the prepare step,
/// with Windows authentication or a SQL login, as the credentials say.
/// </summary>
public sealed class SqlAdminFactory : ISqlAdminFactory
{
    public async Task<ISqlAdmin> ConnectAsync(string instanceName, SqlAdminCredentials credentials, CancellationToken ct = default)
    {
        // The DataSource is "localhost" for the default instance, or localhost\name for a named
        // one. Each open attempt waits up to 15 s.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = string.IsNullOrWhiteSpace(instanceName) ? "localhost" : $@"localhost\{instanceName}",
            InitialCatalog = "master",
            TrustServerCertificate = true,   // local loopback; SQL's own cert is often self-signed
            ConnectTimeout = 15,
            Encrypt = SqlConnectionEncryptOption.Optional,
        };
        if (credentials.UseWindowsAuth) b.IntegratedSecurity = true;
        else { b.UserID = credentials.UserName ?? ""; b.Password = credentials.Password ?? ""; }

        var conn = new SqlConnection(b.ConnectionString);
        // A failed open disposes the connection and rethrows, so the caller's retry loop sees the
        // error and nothing is left open.
        try { await conn.OpenAsync(ct); }
        catch { await conn.DisposeAsync(); throw; }
        return new SqlAdmin(conn);
    }

    private sealed class SqlAdmin : ISqlAdmin, IAsyncDisposable
    {
        private readonly SqlConnection _conn;
        public SqlAdmin(SqlConnection conn) => _conn = conn;

        /// <summary>
        /// IS_SRVROLEMEMBER gives 1 for a member and 0 otherwise; a NULL becomes null, then 0, then
        /// false.
        /// </summary>
        public async Task<bool> IsSysAdminAsync(CancellationToken ct = default) =>
            Convert.ToInt32(await ScalarAsync("SELECT IS_SRVROLEMEMBER('sysadmin')", ct) ?? 0) == 1;

        public async Task ExecuteAsync(string sql, CancellationToken ct = default)
        {
            // Statements get 120 s, which gives CREATE DATABASE more room than the 60 s allowed
            // for scalar queries.
            await using var cmd = new SqlCommand(sql, _conn) { CommandTimeout = 120 };
            await cmd.ExecuteNonQueryAsync(ct);
        }

        public async Task<object?> ScalarAsync(string sql, CancellationToken ct = default)
        {
            await using var cmd = new SqlCommand(sql, _conn) { CommandTimeout = 60 };
            var v = await cmd.ExecuteScalarAsync(ct);
            // DBNull is mapped to null so callers can use null checks and ?? instead of testing
            // for DBNull.
            return v is DBNull ? null : v;
        }

        public ValueTask DisposeAsync() => _conn.DisposeAsync();
    }
}
