/*
 * Collects a choice between a local SQLite file and SQL Server, then prepares, seeds and records
 * that database. ConnectAndSetupAsync picks one of two setup paths from SelectedProvider. Each
 * path builds a DatabaseConnectionSettings and a connection string, seeds through DbSeeder in a
 * context it disposes, saves the settings and a client profile, then fills the Result properties
 * and raises SetupSucceeded. The SQL Server path first checks the licence and tries a bare server
 * connection. Failures end up in StatusMessage with IsError set, not thrown to the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.ViewModels.Auth;

/// <summary>
/// Drives the first-run database setup window. The user picks SQLite (no server
/// needed - the default) or SQL Server, enters the location, and this view model
/// tests the connection, creates the database if it doesn't already exist, runs
/// the schema/seed, and saves the choice where the app looks on every startup -
/// so this window only ever appears once per machine.
/// </summary>
/// <remarks>Representing layer - ViewModel. ADR-005.</remarks>
public partial class DatabaseSetupViewModel : ObservableObject
{
    /// <summary>
    /// Labels the saved client profile; when blank, the SQLite path falls back to the file name
    /// without extension and the SQL Server path to DatabaseName.
    /// </summary>
    [ObservableProperty] private string clientName = string.Empty;
    [ObservableProperty] private DatabaseProvider selectedProvider = DatabaseProvider.Sqlite;
    /// <summary>
    /// The server, authentication and login fields are read only by the SQL Server path.
    /// </summary>
    [ObservableProperty] private string serverName = "localhost\\SQLEXPRESS";
    [ObservableProperty] private string databaseName = "QuadeLia";
    [ObservableProperty] private bool useWindowsAuth = true;
    [ObservableProperty] private string sqlUsername = string.Empty;
    /// <summary>
    /// The constructor never restores this from saved settings, so it stays empty until typed.
    /// </summary>
    [ObservableProperty] private string sqlPassword = string.Empty;

    /// <summary>The chosen local database file for the default SQLite setup.</summary>
    [ObservableProperty] private string sqlitePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuadeLia",
            $"{"QuadeLia".ToLowerInvariant()}.db");

    /// <summary>
    /// StatusMessage with IsError is the only way results reach the window; each run clears IsError
    /// before it starts work.
    /// </summary>
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isError;
    /// <summary>
    /// Set for the length of a setup run and cleared in a finally block, so it resets even when
    /// seeding throws.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    public DatabaseSetupViewModel()
    {
        // Pre-fill any prior choice so an admin returning here (e.g. to move the
        // database) isn't starting from scratch.
        DatabaseConnectionSettings? existing = DatabaseConnectionSettingsStore.Load();

        // With no saved settings, the field initializers above stay as the defaults.
        if (existing is not null)
        {
            SelectedProvider = existing.Provider;
            ServerName = existing.ServerName;
            DatabaseName = existing.DatabaseName;
            UseWindowsAuth = existing.UseWindowsAuth;
            // The saved username may be null, but the bound property is a non-nullable string.
            SqlUsername = existing.SqlUsername ?? string.Empty;

            // A blank saved path keeps the default file location instead of clearing it.
            if (!string.IsNullOrWhiteSpace(existing.SqlitePath))
            {
                SqlitePath = existing.SqlitePath;
            }
        }
    }

    /// <summary>The provider/connection actually built and seeded, once setup succeeds.</summary>
    public string? ResultConnectionString { get; private set; }
    /// <summary>
    /// Both Result properties are assigned only after seeding and saving succeed; before that, the
    /// string is null and the provider holds its default value.
    /// </summary>
    public DatabaseProvider ResultProvider { get; private set; }

    /// <summary>
    /// Raised last on success, after the Result properties are set, so handlers can read them.
    /// </summary>
    public event EventHandler? SetupSucceeded;

    /// <summary>
    /// Paired radio-button properties: setters act only on true, so unchecking one changes nothing
    /// and the selection moves only when the other is set true.
    /// </summary>
    public bool IsSqliteSelected
    {
        get => SelectedProvider == DatabaseProvider.Sqlite;
        set { if (value) { SelectedProvider = DatabaseProvider.Sqlite; } }
    }
    public bool IsSqlServerSelected
    {
        get => SelectedProvider == DatabaseProvider.SqlServer;
        set { if (value) { SelectedProvider = DatabaseProvider.SqlServer; } }
    }

    /// <summary>
    /// Raises change notifications for the two derived booleans, which have no backing fields and
    /// would not otherwise refresh when SelectedProvider changes, including from the constructor.
    /// </summary>
    partial void OnSelectedProviderChanged(DatabaseProvider value)
    {
        OnPropertyChanged(nameof(IsSqliteSelected));
        OnPropertyChanged(nameof(IsSqlServerSelected));
    }

    /// <summary>
    /// Opens a save-file dialog so the user can pick where the database file
    /// lives.
    /// </summary>
    [RelayCommand]
    private void BrowseSqlitePath()
    {
        // The dialog starts from the current path, so it opens in that folder with that file name
        // suggested.
        var dialog = new SaveFileDialog
        {
            Title = "Choose where to keep the database file",
            Filter = "SQLite Database|*.db",
            FileName = Path.GetFileName(SqlitePath),
            InitialDirectory = Path.GetDirectoryName(SqlitePath),
        };

        // ShowDialog returns a nullable bool; only true means the user confirmed, so cancelling
        // leaves SqlitePath unchanged.
        if (dialog.ShowDialog() == true)
        {
            SqlitePath = dialog.FileName;
        }
    }

    [RelayCommand]
    private async Task ConnectAndSetupAsync()
    {
        if (SelectedProvider == DatabaseProvider.Sqlite)
        {
            await SetUpSqliteAsync();
        }
        else
        {
            await SetUpSqlServerAsync();
        }
    }

    private async Task SetUpSqliteAsync()
    {
        IsBusy = true;
        IsError = false;

        try
        {
            // This check is inside the try so the finally block still clears IsBusy on this early
            // return.
            if (string.IsNullOrWhiteSpace(SqlitePath))
            {
                StatusMessage = "Choose a location for the database file.";
                IsError = true;
                return;
            }

            StatusMessage = "Creating database...";

            // GetDirectoryName gives null or empty for a root or bare file name, and then no
            // folder is created; CreateDirectory does nothing if the folder already exists.
            string? folder = Path.GetDirectoryName(SqlitePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var settings = new DatabaseConnectionSettings
            {
                Provider = DatabaseProvider.Sqlite,
                SqlitePath = SqlitePath,
            };

            // Null is passed as the password because a SQLite file has no login.
            string connectionString = settings.BuildConnectionString(null);

            var options = new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
                .UseSqlite(connectionString)
                .Options;

            // Settings are saved only after this seeding succeeds, so a failure here jumps to
            // catch and leaves the stored choice untouched.
            await using (var db = new SqliteRetailPosDbContext(options))
            {
                await DbSeeder.SeedAsync(db);
            }

            DatabaseConnectionSettingsStore.Save(settings);
            // For example, a path ending in shop.db with no client name gives the profile name
            // "shop".
            ClientProfileStore.AddOrTouch(
                string.IsNullOrWhiteSpace(ClientName) ? Path.GetFileNameWithoutExtension(SqlitePath) : ClientName,
                settings);

            ResultConnectionString = connectionString;
            ResultProvider = DatabaseProvider.Sqlite;
            StatusMessage = "Database ready.";
            SetupSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any exception, from folder creation through seeding or saving, is shown as text
            // here.
            StatusMessage = $"Setup failed: {ex.Message}";
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SetUpSqlServerAsync()
    {
        // SQL Server is only offered once the software is activated. Refuse
        // before any connection test or database creation; a local SQLite
        // database stays available either way.
        if (!LicenseGateService.HoldsLicence())
        {
            StatusMessage =
                "SQL Server is available after the software is activated. " +
                "Choose SQLite for now - you can upgrade to SQL Server from Settings once activated.";
            IsError = true;
            return;
        }

        // IsBusy is set only after the licence check, so a refusal never shows the busy state.
        IsBusy = true;
        IsError = false;

        try
        {
            StatusMessage = "Checking connection to SQL Server...";

            // The username is nulled under Windows authentication so it is not saved; the password
            // is not placed on settings at this point.
            var settings = new DatabaseConnectionSettings
            {
                Provider = DatabaseProvider.SqlServer,
                ServerName = ServerName,
                DatabaseName = DatabaseName,
                UseWindowsAuth = UseWindowsAuth,
                SqlUsername = UseWindowsAuth ? null : SqlUsername,
            };

            // This test connects without naming a database, so it can pass before the target
            // database exists.
            if (!await CanReachServerAsync(settings))
            {
                StatusMessage =
                    $"Could not connect to SQL Server at \"{ServerName}\". Check that:\n" +
                    $"- The server name is correct (e.g. localhost\\SQLEXPRESS, or a machine name/IP for a remote server)\n" +
                    $"- SQL Server is running and accepting connections\n" +
                    $"- SQL Server Browser service is running (needed for named instances like \\SQLEXPRESS)\n" +
                    $"- If using SQL Authentication, the username/password are correct and that login is enabled\n\n" +
                    $"No SQL Server available yet? Switch to \"SQLite\" above instead - no server needed, and you can upgrade to SQL Server later from Settings once one is set up.";
                IsError = true;
                return;
            }

            StatusMessage = $"Connected. Creating/verifying database \"{DatabaseName}\"...";

            // The plain password goes only into the connection string here, not onto the settings
            // object.
            string connectionString = settings.BuildConnectionString(
                UseWindowsAuth ? null : SqlPassword);

            var options = new DbContextOptionsBuilder<SqlServerRetailPosDbContext>()
                .UseSqlServer(connectionString)
                .Options;

            await using (var db = new SqlServerRetailPosDbContext(options))
            {
                await DbSeeder.SeedAsync(db);
            }

            // An encrypted password is attached only after seeding succeeds; with Windows
            // authentication or an empty password, none is saved.
            if (!UseWindowsAuth && !string.IsNullOrEmpty(SqlPassword))
            {
                settings.EncryptedSqlPassword = DatabaseConnectionSettingsStore.EncryptPassword(SqlPassword);
            }

            DatabaseConnectionSettingsStore.Save(settings);
            // Without a client name, the profile takes the database name.
            ClientProfileStore.AddOrTouch(string.IsNullOrWhiteSpace(ClientName) ? DatabaseName : ClientName, settings);

            ResultConnectionString = connectionString;
            ResultProvider = DatabaseProvider.SqlServer;
            StatusMessage = "Database ready.";
            SetupSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Setup failed: {ex.Message}";
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any failure comes back as false, not an exception, so the caller shows its checklist message
    /// and the exception details are dropped.
    /// </summary>
    private async Task<bool> CanReachServerAsync(DatabaseConnectionSettings settings)
    {
        try
        {
            // ConnectTimeout is in seconds, so an unreachable server fails after about 8 seconds
            // rather than the driver default.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = settings.ServerName,
                IntegratedSecurity = settings.UseWindowsAuth,
                TrustServerCertificate = true,
                ConnectTimeout = 8,
            };

            if (!settings.UseWindowsAuth)
            {
                builder.UserID = settings.SqlUsername ?? string.Empty;
                // The password comes from the view model because settings carries no plain
                // password at this stage.
                builder.Password = SqlPassword;
            }

            // The connection is disposed once OpenAsync succeeds, so the test leaves nothing open.
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
