/*
 * Reads and writes the single connection settings file in the user's roaming application data
 * folder and protects the SQL password with Windows DPAPI. Load returns null when the file is
 * missing or can't be read or parsed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

public static class DatabaseConnectionSettingsStore
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ArabianPOS", "db-connection.json");

    public static DatabaseConnectionSettings? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            var json = File.ReadAllText(ConfigPath);
            return JsonSerializer.Deserialize<DatabaseConnectionSettings>(json);
        }
        catch { return null; }
    }

    public static void Save(DatabaseConnectionSettings settings)
    {
        var dir = Path.GetDirectoryName(ConfigPath)!;
        Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }

    public static string EncryptPassword(string plainPassword)
    {
        var bytes = Encoding.UTF8.GetBytes(plainPassword);
        // CurrentUser scope ties the protected bytes to this Windows user, so another user's
        // account can't unprotect them. The Base64 text is the form DecryptPassword expects back.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string DecryptPassword(string encryptedPassword)
    {
        // Throws on text that is not Base64 or that this user's DPAPI key can't unprotect; nothing
        // here catches it.
        var protectedBytes = Convert.FromBase64String(encryptedPassword);
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}
