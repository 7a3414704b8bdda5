/*
 * Remembers the last folder chosen for backups in a small JSON file in machine-wide ProgramData,
 * read and written on each call with every failure swallowed.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

public class LocalBackupSettingsService : ILocalBackupSettingsService
{
    private readonly string _filePath;

    public LocalBackupSettingsService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArabianPOS");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "backup-settings.json");
    }

    public string? GetLastFolder()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_filePath));
            // A missing, empty or whitespace-only folder reads as null, the same as having no
            // file.
            return string.IsNullOrWhiteSpace(saved?.Folder) ? null : saved!.Folder;
        }
        catch
        {
            return null;
        }
    }

    public void SaveLastFolder(string folder)
    {
        // A failed write is ignored, so whatever was on disk before stays.
        try { File.WriteAllText(_filePath, JsonSerializer.Serialize(new Saved(folder))); }
        catch { /* non-fatal */ }
    }

    private sealed record Saved(string Folder);
}
