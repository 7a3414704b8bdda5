using System.IO;
using System.Text.Json;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>A remembered connection: an operator-chosen nickname plus the full settings to reconnect (TB-101).
/// Lets the Login window pick a client from Ctrl+L instead of retyping a shop's server/IP every time.</summary>
public class ClientProfile
{
    /// <summary>
    /// A new random Id per created profile; loaded profiles keep their stored Id because the JSON
    /// value overwrites this.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public DatabaseConnectionSettings Connection { get; set; } = new();
    /// <summary>
    /// Stored as UTC by every writer in ClientProfileStore.
    /// </summary>
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Persisted as a small local JSON file - client profiles are about a workstation's own connection
/// settings (no PIN, no server contact needed before Login even appears). One file for every branch, keyed
/// by Id - a single workstation may need to reach several different databases over its lifetime, so this
/// is a list, not one shared slot.</summary>
public static class ClientProfileStore
{
    private static readonly string ProfilesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ArabianPOS",
        "client-profiles.json");

    /// <summary>
    /// A missing, unreadable or corrupt file yields an empty list, so a bad file hides all profiles
    /// until the next save overwrites it.
    /// </summary>
    public static List<ClientProfile> LoadAll()
    {
        if (!File.Exists(ProfilesPath)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<ClientProfile>>(File.ReadAllText(ProfilesPath)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Rewrites the whole file; callers load, change and save the full list, so concurrent writers
    /// can lose each other's changes.
    /// </summary>
    public static void SaveAll(List<ClientProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilesPath)!);
        var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ProfilesPath, json);
    }

    /// <summary>Adds a new profile, or updates the nickname/connection (and touches LastUsedAt) of an existing
    /// profile pointing at the same database - so re-connecting to the same shop's SQL Server never quietly
    /// piles up near-duplicate entries, which would defeat the point of having profiles at all.</summary>
    public static void AddOrTouch(string name, DatabaseConnectionSettings connection)
    {
        var all = LoadAll();
        // SQLite profiles match on file path alone; any other provider matches on server plus
        // database name, case-insensitive, and never matches a SQLite profile.
        var existing = all.FirstOrDefault(p =>
            connection.Provider == DatabaseProvider.Sqlite
                ? string.Equals(p.Connection.SqlitePath, connection.SqlitePath, StringComparison.OrdinalIgnoreCase)
                : p.Connection.Provider != DatabaseProvider.Sqlite
                  && string.Equals(p.Connection.ServerName, connection.ServerName, StringComparison.OrdinalIgnoreCase)
                  && string.Equals(p.Connection.DatabaseName, connection.DatabaseName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.Connection = connection;
            existing.LastUsedAt = DateTime.UtcNow;
            // A blank name keeps the existing nickname instead of wiping it.
            if (!string.IsNullOrWhiteSpace(name)) existing.Name = name;
        }
        else
        {
            // A new profile may be saved with an empty name, since only the update path checks for
            // blank.
            all.Add(new ClientProfile { Name = name, Connection = connection, LastUsedAt = DateTime.UtcNow });
        }
        SaveAll(all);
    }

    /// <summary>
    /// An unknown Id does nothing and does not rewrite the file.
    /// </summary>
    public static void TouchLastUsed(string profileId)
    {
        var all = LoadAll();
        var p = all.FirstOrDefault(x => x.Id == profileId);
        if (p is null) return;
        p.LastUsedAt = DateTime.UtcNow;
        SaveAll(all);
    }

    public static void Remove(string profileId)
    {
        var all = LoadAll();
        all.RemoveAll(p => p.Id == profileId);
        SaveAll(all);
    }
}
