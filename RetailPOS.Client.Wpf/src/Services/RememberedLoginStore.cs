using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The login the user asked the login window to remember, kept for this Windows user only
/// (encrypted with the user's own key). <c>null</c> for the path means the default file.
/// </summary>
public class RememberedLoginStore
{
    private readonly string _path;

    public RememberedLoginStore(string? path)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuadeLia", "remembered-login.dat");
    }

    public (string Username, string Password)? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser));
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (saved is null || !saved.TryGetValue("u", out var u) || !saved.TryGetValue("p", out var p))
                return null;
            return (u, p);
        }
        catch
        {
            return null;
        }
    }

    public void Save(string username, string password)
    {
        try
        {
            var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["u"] = username, ["p"] = password });
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            // Remembering is a convenience; a failure leaves the user to type the login again.
        }
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch { /* nothing to forget */ }
    }
}
