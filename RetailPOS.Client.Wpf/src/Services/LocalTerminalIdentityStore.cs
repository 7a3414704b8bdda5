using System;
using System.IO;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The per-machine terminal identity: a stable GUID generated once and persisted
/// in machine-wide ProgramData. It is an identifier, not a secret, so it is
/// written as plain JSON. It survives app restart and reinstall as long as
/// ProgramData survives.
/// </summary>
public static class LocalTerminalIdentityStore
{
    /// <summary>
    /// The identity file path, resolved once at type initialisation.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ArabianPOS", "terminal-identity.json");

    /// <summary>
    /// Returns the machine GUID, generating and persisting one on first call.
    /// A corrupt or unreadable identity file is treated as absent and replaced.
    /// </summary>
    public static string GetOrCreateMachineGuid()
    {
        // An empty or whitespace value is treated like a corrupt file and replaced.
        if (File.Exists(FilePath))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<TerminalIdentity>(File.ReadAllText(FilePath));
                if (!string.IsNullOrWhiteSpace(saved?.MachineGuid))
                {
                    return saved.MachineGuid;
                }
            }
            catch
            {
                // Fall through and mint a fresh identity.
            }
        }

        // "N" format is 32 hex digits with no hyphens.
        var guid = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A write failure throws, so a fresh GUID is never returned without being persisted.
        // Replacing a corrupt file gives this machine a new identity that matches nothing keyed to
        // the old one.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new TerminalIdentity(guid)));
        return guid;
    }

    private record TerminalIdentity(string MachineGuid);
}
