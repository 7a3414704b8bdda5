using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// One saved server profile as a row in the profile list. SQLite profiles show their local
/// file in place of a server and database name.
/// </summary>
public class ClientProfileRow : ObservableObject
{
    public ClientProfile Profile { get; }
    public string Name => Profile.Name;
    /// <summary>
    /// For a SQLite profile, the server column shows a fixed label instead of a server name.
    /// </summary>
    public string ServerName => Profile.Connection.Provider == DatabaseProvider.Sqlite ? "(SQLite - local file)" : Profile.Connection.ServerName;
    /// <summary>
    /// A SQLite profile with no path shows an empty string.
    /// </summary>
    public string DatabaseName => Profile.Connection.Provider == DatabaseProvider.Sqlite ? (Profile.Connection.SqlitePath ?? string.Empty) : Profile.Connection.DatabaseName;
    public DateTime? LastUsedAt => Profile.LastUsedAt;

    public bool IsActive { get; }
    /// <summary>
    /// Inactive rows get an empty string, so their status cell stays blank.
    /// </summary>
    public string StatusText => IsActive ? "● Currently Connected" : string.Empty;

    public ClientProfileRow(ClientProfile profile, bool isActive)
    {
        Profile = profile;
        IsActive = isActive;
    }
}
