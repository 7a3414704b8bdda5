/*
 * Remembers the last backup folder as a small JSON file in the shared application-data folder so a
 * later read can offer it again; read and write failures are swallowed and never reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using RetailPOS.Application.Services;

namespace RetailPOS.Client.Wpf.Services;

public class LocalBackupSettingsService : ILocalBackupSettingsService
{
    private readonly string _filePath;

    public LocalBackupSettingsService()
    {
        var root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeLia");
        Directory.CreateDirectory(root);
        _filePath = System.IO.Path.Combine(root, "backup-settings.json");
    }

    public string? GetLastFolder()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_filePath));
            var folder = saved?.Folder;
            // A saved blank or whitespace folder counts as none, so callers get either a usable
            // path string or null.
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }
        catch { return null; }
    }

    public void SaveLastFolder(string folder)
    {
        try { File.WriteAllText(_filePath, JsonSerializer.Serialize(new Saved(folder))); }
        catch { }
    }

    private sealed record Saved(string Folder);
}
