namespace RetailPOS.Client.Wpf.Services.Backup;

using System.IO;
using System.Linq;

/// <summary>One cloud sync folder the application can put backups in.</summary>
/// <param name="Name">What it appears as in the picker — "Google Drive", "OneDrive"…</param>
public sealed record CloudFolderOption(string Name, string Path)
{
    /// <summary>
    /// Showing the path as well tells apart two entries with the same name.
    /// </summary>
    public override string ToString() => Name + "  (" + Path + ")";
}

/// <summary>
/// Where the desktop clouds keep their synced folders on this computer.
///
/// Nothing in the application knows which drive letter Google Drive was mapped to
/// today. So it looks: known roots, in a fixed order, each checked for existence.
/// </summary>
public static class CloudFolders
{
    /// <summary>
    /// Every cloud sync folder present on this computer, in a stable order:
    /// Google Drive, then OneDrive. A folder found twice is listed once.
    /// </summary>
    public static IReadOnlyList<CloudFolderOption> Detect()
    {
        // The order of the Add calls is the order offered. For a path found twice, the first name
        // wins.
        var found = new List<CloudFolderOption>();

        // Google Drive for Desktop can use a drive letter directly ("M:\My Drive").
        foreach (var drive in SafeDrives())
            Add("Google Drive", System.IO.Path.Combine(drive, "My Drive"));

        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The nested "My Drive" and its parent are different paths. Both are offered when both
        // exist.
        Add("Google Drive", System.IO.Path.Combine(user, "Google Drive", "My Drive"));
        Add("Google Drive", System.IO.Path.Combine(user, "Google Drive"));

        // OneDrive exports its exact location as environment variables.
        Add("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer"));
        // When OneDrive and OneDriveConsumer name the same folder, it is listed once, as the first
        // "OneDrive".
        Add("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
        Add("OneDrive (work)", Environment.GetEnvironmentVariable("OneDriveCommercial"));

        return found;

        void Add(string name, string? path)
        {
            try
            {
                // The comparison ignores case, as Windows paths do.
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                    && !found.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                    found.Add(new CloudFolderOption(name, path));
            }
            catch { /* an unreadable location is simply not offered */ }
        }
    }

    /// <summary>
    /// Drive roots that exist, without throwing — DriveInfo.GetDrives() raises on an
    /// unready removable drive, which is a routine state, and a backup screen must
    /// not fail to open because somebody left a USB stick in the machine.
    /// </summary>
    private static IEnumerable<string> SafeDrives()
    {
        System.IO.DriveInfo[] all;
        // If the drive list cannot be read there are no drive candidates. Detection still goes on
        // with the profile and environment roots.
        try { all = System.IO.DriveInfo.GetDrives(); }
        catch { yield break; }

        foreach (var d in all)
        {
            bool ready;
            // A drive that throws on IsReady is treated as not ready and skipped.
            try { ready = d.IsReady; } catch { ready = false; }
            if (ready) yield return d.RootDirectory.FullName;
        }
    }

    /// <summary>
    /// The folder the application writes into — <cloud root>\QuadeLia Backups.
    /// A folder of its own inside the cloud, so backups never land loose among a
    /// shop's documents and pruning can never touch anything that is not ours.
    /// </summary>
    public static string BackupFolderIn(string cloudFolder) =>
        System.IO.Path.Combine(cloudFolder, "QuadeLia Backups");

    /// <summary>
    /// Copies one backup file into the cloud folder:
    ///
    ///     "M:\My Drive"  →  My Drive\QuadeLia Backups\Auto_20260730_030000_<guid>.bak
    ///
    /// and prunes old copies of ours — but only ours, and never the file just copied.
    ///
    /// Two things this has to be safe about, because nobody is watching a copy:
    ///
    ///   - Pruning matches the application's own "Auto_*.bak" names, so the same
    ///     cloud folder can hold a shop's own exports, CSVs and anything else without
    ///     them being at any risk.
    ///   - It keeps at least the file it just wrote. A copy that evicted itself
    ///     because of clock skew would be the worst possible outcome: reported as a
    ///     success, absent when the copy is needed.
    /// </summary>
    /// <returns>The path on the cloud drive.</returns>
    public static string CopyBackup(string backupFile, string cloudFolder, int keep)
    {
        // This check comes first, so nothing is created in the cloud folder for a source that
        // cannot be read.
        if (!File.Exists(backupFile))
            throw new FileNotFoundException(
                "The backup file is not reachable from this computer (a SQL Server on another computer keeps its backups there).",
                backupFile);

        var folder = BackupFolderIn(cloudFolder);
        Directory.CreateDirectory(folder);

        // The target keeps the backup's file name, so copying the same backup again replaces the
        // earlier copy.
        var target = Path.Combine(folder, Path.GetFileName(backupFile));

        // Copy under a name that is not ours, then move it into place. A sync client
        // watching the folder sees either the old file or the complete new one, never
        // a half-written copy of a database.
        var partial = target + ".partial";
        // A .partial left behind by an interrupted run is overwritten. Its name never matches the
        // pruning pattern.
        File.Copy(backupFile, partial, overwrite: true);
        File.Move(partial, target, overwrite: true);

        // Only an automatic backup triggers pruning, and only automatic copies are
        // pruned: manual backups and safety copies are never deleted here.
        if (keep > 0 && Path.GetFileName(backupFile).StartsWith("Auto_", StringComparison.OrdinalIgnoreCase))
        {
            // Descending name order means newest first only while the names start with their
            // timestamp. The target is left out of the list, so it survives however its name
            // sorts. Example: with keep = 3 and five older copies, the two highest names stay and
            // three are deleted. With keep = 1, every other copy goes.
            foreach (var old in new DirectoryInfo(folder).GetFiles("Auto_*.bak")
                                     .Where(f => !string.Equals(f.FullName, target, StringComparison.OrdinalIgnoreCase))
                                     .OrderByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase)
                                     .Skip(keep - 1))   // the file just written is the first of the keep
            {
                // One stubborn file must not turn a successful copy into an error.
                try { old.Delete(); } catch { /* left for the next run */ }
            }
        }

        return target;
    }
}
