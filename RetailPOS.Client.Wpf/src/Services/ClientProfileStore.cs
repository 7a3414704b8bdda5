/*
 * Keeps the saved connection profiles in one JSON file under the user's roaming application data
 * folder. Each public call reads the whole file, changes the list in memory and writes all of it
 * back. Nothing is cached between calls, so a change made by one call is seen by the next LoadAll.
 */
using RetailPOS.Infrastructure.Persistence;
using System.IO;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

public static class ClientProfileStore
{
    private static readonly string ProfilesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ArabianPOS", "client-profiles.json");
    public static List<ClientProfile> LoadAll()
    {
        if (!File.Exists(ProfilesPath)) return new List<ClientProfile>();
        // A missing file, invalid JSON or a literal null all give an empty list rather than an
        // exception.
        try { return JsonSerializer.Deserialize<List<ClientProfile>>(File.ReadAllText(ProfilesPath)) ?? new List<ClientProfile>(); }
        catch { return new List<ClientProfile>(); }
    }

    public static void SaveAll(List<ClientProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilesPath)!);
        var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ProfilesPath, json);
    }

    public static void AddOrTouch(string name, DatabaseConnectionSettings connection)
    {
        var profiles = LoadAll();
        // SQLite profiles match by file path, and other providers match by server and database
        // name, both ignoring case. The stored provider is checked only on the non-SQLite side.
        var existing = profiles.FirstOrDefault(p =>
            connection.Provider == DatabaseProvider.Sqlite
                ? string.Equals(p.Connection.SqlitePath, connection.SqlitePath, StringComparison.OrdinalIgnoreCase)
                : p.Connection.Provider != DatabaseProvider.Sqlite
                    && string.Equals(p.Connection.ServerName, connection.ServerName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Connection.DatabaseName, connection.DatabaseName, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            // The matched profile keeps its Id and CreatedAt while its connection is replaced; a
            // blank name leaves the stored name as it is.
            existing.Connection = connection;
            existing.LastUsedAt = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(name)) existing.Name = name;
        }
        else
        {
            // Id and CreatedAt come from the ClientProfile initializers.
            profiles.Add(new ClientProfile
            {
                Name = name,
                Connection = connection,
                LastUsedAt = DateTime.UtcNow
            });
        }

        SaveAll(profiles);
    }

    public static void TouchLastUsed(string profileId)
    {
        var profiles = LoadAll();
        var profile = profiles.FirstOrDefault(p => p.Id == profileId);
        // An unknown id returns without rewriting the file; Remove, by contrast, always writes the
        // file back.
        if (profile == null) return;
        profile.LastUsedAt = DateTime.UtcNow;
        SaveAll(profiles);
    }

    public static void Remove(string profileId)
    {
        var profiles = LoadAll();
        profiles.RemoveAll(p => p.Id == profileId);
        SaveAll(profiles);
    }
}
