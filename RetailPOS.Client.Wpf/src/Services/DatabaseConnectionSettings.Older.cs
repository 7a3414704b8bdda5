/*
 * Holds the till's database choice, turns it into a provider-specific connection string, and
 * persists it as indented JSON in the current user's roaming application data folder.
 * BuildConnectionString dispatches on Provider to one of two static builders, which callers can
 * also use directly with values that have not been saved yet. The store's Load, Save,
 * EncryptPassword and DecryptPassword are independent calls. The password helpers wrap DPAPI in
 * the current-user scope, so only the same Windows user can turn a stored value back into text.
 */
using System.IO;
using System.Text.Json;
using RetailPOS.Infrastructure.Persistence;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace RetailPOS.Client.Wpf.Services;

public class DatabaseConnectionSettings
{
    public DatabaseProvider Provider { get; set; }

    public string ServerName { get; set; } = "localhost\\SQLEXPRESS";
    public string DatabaseName { get; set; } = "QuadeLia";
    public bool UseWindowsAuth { get; set; } = true;
    public string? SqlUsername { get; set; }
    public string? EncryptedSqlPassword { get; set; }

    public string? SqlitePath { get; set; }

    /// <summary>
    /// The password arrives as plain text from the caller rather than being read from
    /// EncryptedSqlPassword, and it reaches the builder only when Windows authentication is off.
    /// </summary>
    public string? BuildConnectionString(string? plainPassword = null)
    {
        if (Provider == DatabaseProvider.Sqlite)
        {
            return BuildSqliteConnectionString(SqlitePath);
        }

        return BuildSqlServerConnectionString(ServerName, DatabaseName, UseWindowsAuth, SqlUsername, plainPassword);
    }

    /// <summary>
    /// The SQLite twin of <see cref="BuildSqlServerConnectionString"/> — same shape, so the
    /// wizard's connection test and every "does this reach the database?" caller go through
    /// one place whatever the provider behind them.
    /// </summary>
    public static string BuildSqliteConnectionString(string? sqlitePath)
        => new SqliteConnectionStringBuilder
        {
            // Never null into the builder — `DataSource = null` is an ArgumentNullException,
            // and that is what a fresh Sqlite choice would otherwise hit before a path exists.
            DataSource = sqlitePath ?? string.Empty,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
        }.ConnectionString;

    public static string BuildSqlServerConnectionString(string serverName, string databaseName, bool useWindowsAuth, string? sqlUsername, string? plainPassword)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            TrustServerCertificate = true
        };

        // Integrated security and SQL credentials are exclusive: with Windows auth on, the
        // username and password are ignored, and with it off, a null username or password becomes
        // an empty string.
        if (useWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = sqlUsername ?? string.Empty;
            builder.Password = plainPassword ?? string.Empty;
        }

        return builder.ConnectionString;
    }
}

public static class DatabaseConnectionSettingsStore
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuadeLia",
        "db-connection.json");

    /// <summary>
    /// Returns null both when no file exists and when the file cannot be read or parsed, so callers
    /// cannot tell a first run from a damaged file.
    /// </summary>
    public static DatabaseConnectionSettings? Load()
    {
        if (!File.Exists(ConfigPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(ConfigPath);
            return JsonSerializer.Deserialize<DatabaseConnectionSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(DatabaseConnectionSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // Each save replaces the whole file; nothing is merged with the previous contents.
        File.WriteAllText(ConfigPath, json);
    }

    public static string EncryptPassword(string plainPassword)
    {
        var data = Encoding.UTF8.GetBytes(plainPassword);
        // With no entropy, the user scope alone binds the ciphertext, so DecryptPassword throws
        // when it runs under a different Windows user.
        var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    public static string DecryptPassword(string encryptedPassword)
    {
        var data = Convert.FromBase64String(encryptedPassword);
        var decrypted = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(decrypted);
    }
}
