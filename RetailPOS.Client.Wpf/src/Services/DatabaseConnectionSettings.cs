/*
 * Describes how this client reaches its database, either a local SQLite file or a SQL Server
 * instance, and turns that into a connection string for the provider. The instance method picks
 * the builder by Provider, and the static builders can also be called on their own. The plain
 * password is not stored as a property; callers pass it to BuildConnectionString.
 */
using RetailPOS.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace RetailPOS.Client.Wpf.Services;

public class DatabaseConnectionSettings
{
    public DatabaseProvider Provider { get; set; } = DatabaseProvider.SqlServer;
    public string ServerName { get; set; } = @"localhost\SQLEXPRESS";
    public string DatabaseName { get; set; } = "ArabianPOS";
    public bool UseWindowsAuth { get; set; } = true;
    public string? SqlUsername { get; set; }
    public string? EncryptedSqlPassword { get; set; }
    public string? SqlitePath { get; set; }   // resolved location of the SQLite file (this machine)

    public string? ServerDeviceId { get; set; }        // YY-A7K9
    public string? ServerHostName { get; set; }        // Environment.MachineName of server spawn
    public string? ServerLastIp { get; set; }          // last captured IPv4
    public int? ServerPort { get; set; }
    public string? ServerInstanceName { get; set; }
    public string? ShopId { get; set; }
    public int? DiscoveryPort { get; set; }

    /// <summary>
    /// Produces a SQL Server data source that forces TCP to an explicit port; host pos-srv and port
    /// 1433 give tcp:pos-srv,1433.
    /// </summary>
    public static string TcpDataSource(string host, int port) => $"tcp:{host},{port}";

    /// <summary>
    /// For SQLite only SqlitePath is used and the password is ignored; for SQL Server the password
    /// matters only when UseWindowsAuth is false.
    /// </summary>
    public string BuildConnectionString(string? plainPassword = null) =>
        Provider == DatabaseProvider.Sqlite
            ? BuildSqliteConnectionString(SqlitePath)
            : BuildSqlServerConnectionString(ServerName, DatabaseName, UseWindowsAuth, SqlUsername, plainPassword);

    /// <summary>
    /// A null path becomes an empty data source. Every SQLite connection built here uses a shared
    /// cache and enforces foreign keys.
    /// </summary>
    public static string BuildSqliteConnectionString(string? sqlitePath) => new SqliteConnectionStringBuilder
    {
        DataSource = sqlitePath ?? string.Empty,
        Cache = SqliteCacheMode.Shared,
        ForeignKeys = true
    }.ConnectionString;

    public static string BuildSqlServerConnectionString(string serverName, string databaseName,
        bool useWindowsAuth, string? sqlUsername, string? plainPassword)
    {
        // Opening a connection times out after 15 seconds, and a broken idle connection is
        // reconnected up to three times, five seconds apart. Commands time out after 60 seconds,
        // and the application name includes this machine's name.
        var sb = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            TrustServerCertificate = true,
            ConnectTimeout = 15,
            ConnectRetryCount = 3,
            ConnectRetryInterval = 5,
            CommandTimeout = 60,
            ApplicationName = $"ArabianPOS {Environment.MachineName}"
        };
        // Windows authentication takes precedence; the username and password are set only when it
        // is off, and null values become empty strings.
        if (useWindowsAuth)
            sb.IntegratedSecurity = true;
        else
        {
            sb.UserID = sqlUsername ?? string.Empty;
            sb.Password = plainPassword ?? string.Empty;
        }
        return sb.ConnectionString;
    }
}
