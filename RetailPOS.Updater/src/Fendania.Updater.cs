using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace RetailPOS.Updater;

/// <summary>
/// Applies an already-*staged* update and relaunches the program. This runs as a separate
/// process, because the app it is about to replace keeps its own files locked.
///
/// Packages come in two kinds:
///  - Full: a complete copy of the installation. Every file is simply put in place.
///  - Delta: only the files that changed between BaseVersion and this one, plus a
///    _deleted-files.txt listing files that must go. Copying it over the installation only
///    works on top of BaseVersion.
/// </summary>
internal static class Program
{
    /// <summary>
    /// How long the updated version gets to prove it started. A slow first start is real,
    /// so this is deliberately generous.
    /// </summary>
    private static readonly TimeSpan HealthyWait = TimeSpan.FromMinutes(5);

    private static string Product = "the program";

    private static int Main(string[] args)
    {
        // The relaunch path is looked up before parsing, so the console title and messages can
        // name the program even if parsing later throws.
        var relaunchIndex = Array.IndexOf(args, "--relaunch");
        if (relaunchIndex >= 0 && relaunchIndex + 1 < args.Length)
            Product = Path.GetFileNameWithoutExtension(args[relaunchIndex + 1]);

        Console.Title = $"{Product} Update";
        try
        {
            // Recovery mode needs none of the staging, install or wait-pid arguments that
            // UpdateOptions.Parse insists on, so it is checked first.
            if (args.Contains("--recover", StringComparer.OrdinalIgnoreCase))
                return RunRecover(args);

            return Run(UpdateOptions.Parse(args));
        }
        catch (Exception ex)
        {
            WriteLine();
            WriteLine($"UPDATE FAILED: {ex.Message}", ConsoleColor.Red);
            WriteLine("Please contact your software provider.", ConsoleColor.Yellow);
            WriteLine();
            WriteLine("Press any key to close...");
            if (!Console.IsInputRedirected)
                Console.ReadKey(true);
            return 1;
        }
    }

    /// <summary>
    /// Undoes an update that was interrupted or never confirmed, then leaves.
    /// </summary>
    private static int RunRecover(string[] args)
    {
        var options = ParseArgs(args);
        var install = options.GetValueOrDefault("install");
        if (install is null)
            install = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        switch (RecoverPending(install))
        {
            case RecoverOutcome.Nothing:
                WriteLine("No interrupted update was found.", ConsoleColor.Green);
                break;
            case RecoverOutcome.RolledBack:
                WriteLine("The previous version was put back.", ConsoleColor.Green);
                if (!string.IsNullOrEmpty(options.GetValueOrDefault("relaunch")))
                    Relaunch(options["relaunch"]);
                break;
            case RecoverOutcome.Healthy:
                WriteLine("The last update had already started correctly - nothing to undo.", ConsoleColor.Green);
                break;
            case RecoverOutcome.RollbackFailed:
                // Exit code 2 means files may still be wrong; 0 covers every outcome where the
                // install is consistent.
                return 2;
        }
        return 0;
    }

    /// <summary>
    /// Undoes an earlier update that never finished healthily - a crash mid-copy, a
    /// rollback that itself failed, or a new version that will not start. The journal
    /// and the health marker are read directly from the install folder.
    /// </summary>
    private static RecoverOutcome RecoverPending(string install)
    {
        var journal = Journal.TryLoad(Path.Combine(install, "update-journal.json"));
        if (journal is null)
            return RecoverOutcome.Nothing;

        // Only a finished copy ("Applied") together with the health marker counts as a
        // healthy update; anything else is put back.
        if (File.Exists(Path.Combine(install, "update-healthy.marker")) && journal.State == "Applied")
        {
            // The update already proved itself - this is just tidying up its leftovers.
            CleanUpAfterHealthy(install, journal);
            return RecoverOutcome.Healthy;
        }

        WriteLine($"A previous update to {journal.Version} never reported a healthy start - putting the earlier version back...", ConsoleColor.Yellow);
        // RollBack keeps going past individual failures, so the returned list holds every path
        // that could not be put back, not just the first.
        var failures = RollBack(install, journal);
        if (failures.Count > 0)
        {
            ReportRollbackFailure(failures, journal.BackupPath);
            return RecoverOutcome.RollbackFailed;
        }

        // After a complete rollback the journal and backup are no longer needed; leaving the
        // journal would make the next start try to roll back again.
        CleanUpAfterHealthy(install, journal);
        return RecoverOutcome.RolledBack;
    }

    private static int Run(UpdateOptions options)
    {
        WriteLine($"Updating {Product}...", ConsoleColor.Cyan);
        WriteLine();

        WaitForAppToExit(options.WaitForProcessId);

        // A new update must not start on top of one that already half-happened - whatever
        // that was left behind has to be undone first. If this finds something to undo and
        // cannot undo it, going ahead would be worse than not updating.
        if (RecoverPending(options.InstallPath) == RecoverOutcome.RollbackFailed)
            throw new InvalidOperationException("An earlier update could not be undone, so this one was not started. Nothing further was changed.");

        // A package that claims files but does not actually have them is caught here,
        // while the installation is still exactly as the app left it, rather than
        // half-way through writing it.
        var manifest = PackageManifest.TryLoad(Path.Combine(options.StagingPath, "_manifest.json"));
        if (manifest is null)
            WriteLine("This package has no file manifest (an older package) - files will not be re-verified after copying.", ConsoleColor.Yellow);
        else
            VerifyStaging(options.StagingPath, manifest);

        // Every staged file except the package's own bookkeeping.
        var copyList = Directory.GetFiles(options.StagingPath, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(options.StagingPath, f))
            .Where(r => !IsPackageMetadata(r))
            .ToList();
        var deleteList = ReadDeletions(options.StagingPath);

        var installRoot = Path.GetFullPath(options.InstallPath);
        var backupDir = Path.Combine(installRoot, ".update-backup");
        // Any backup folder left from an earlier attempt is cleared, so a rollback can never
        // restore files that belong to a different run.
        TryDelete(backupDir);
        Directory.CreateDirectory(backupDir);

        // Everything that will be disturbed, recorded BEFORE a single byte is copied. If
        // this process dies mid-copy, this is what the next start reads to put things back.
        var entries = new List<JournalEntry>();
        // Distinct stops a path that is both copied and listed for deletion from being recorded
        // twice, since a second entry would back it up twice and restore it twice.
        foreach (var relative in copyList.Concat(deleteList).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var target = SafeCombine(installRoot, relative);
            // Existed decides the rollback: true restores the backup copy, false deletes whatever
            // the update created.
            entries.Add(new JournalEntry(relative, File.Exists(target)));
        }

        var journal = new Journal
        {
            Version = manifest?.Version ?? "unknown",
            State = "Applying",
            StartedUtc = DateTime.UtcNow,
            BackupPath = backupDir,
            Entries = entries
        };

        try
        {
            // Back up only the files being replaced or removed - not the whole
            // installation.
            foreach (var entry in entries.Where(e => e.Existed))
            {
                var backupTarget = SafeCombine(backupDir, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(backupTarget)!);
                File.Copy(SafeCombine(installRoot, entry.Path), backupTarget, overwrite: true);
            }
            // A stale confirmation from the previous attempt must not read as evidence
            // that the version about to be installed works.
            File.Delete(Path.Combine(installRoot, "update-healthy.marker"));
            // The journal is written only after every backup copy exists, so a saved journal
            // always points at complete backups.
            journal.Save(Path.Combine(installRoot, "update-journal.json"));
        }
        catch (Exception ex)
        {
            // Nothing has been written yet, so the installation is untouched and still
            // works. Abort rather than proceed without a rollback point.
            TryDelete(backupDir);
            // Removing the journal here stops the next start from "rolling back" an update that
            // never touched anything.
            TryDeleteFile(Path.Combine(installRoot, "update-journal.json"));
            throw new InvalidOperationException($"Could not back up the current version before updating ({ex.Message}). Nothing was changed, so the app still works.", ex);
        }

        try
        {
            foreach (var relative in copyList)
            {
                var target = SafeCombine(installRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(SafeCombine(options.StagingPath, relative), target, overwrite: true);
            }

            // Deletions run after the copies. A path in both lists therefore ends up removed.
            foreach (var relative in deleteList)
            {
                var target = SafeCombine(installRoot, relative);
                if (File.Exists(target))
                    File.Delete(target);
            }

            // Read everything back from disk and compare it to the package's own manifest,
            // rather than trusting the copy calls above to have worked.
            if (manifest is not null)
                VerifyInstalled(installRoot, manifest, copyList);

            // Applied is recorded only after copying and verification succeed. A crash before this
            // leaves the state at Applying, which recovery always rolls back.
            journal.State = "Applied";
            journal.Save(Path.Combine(installRoot, "update-journal.json"));

            WriteLine($"Updated {copyList.Count} file(s)" +
                      (deleteList.Count > 0 ? $", removed {deleteList.Count}" : "") + ".",
                      ConsoleColor.Green);
        }
        catch (Exception applyFailure)
        {
            WriteLine("Something went wrong - putting the previous version back...", ConsoleColor.Yellow);
            var failures = RollBack(installRoot, journal);
            if (failures.Count > 0)
            {
                ReportRollbackFailure(failures, backupDir);
                throw new InvalidOperationException(applyFailure.Message + ". THE ROLLBACK ALSO FAILED - the installation may be damaged. See the list above.", applyFailure);
            }

            CleanUpAfterHealthy(installRoot, journal);
            throw new InvalidOperationException(applyFailure.Message + " (the update was rolled back, so the app still works)", applyFailure);
        }

        // The staging folder is deleted only after a successful apply; after a failure it stays
        // for another attempt.
        TryDelete(options.StagingPath);

        WriteLine("Your data, license and settings are untouched.", ConsoleColor.Green);
        WriteLine();

        // The journal and backup stay on disk until the relaunched version is confirmed, so
        // recovery can still undo the update if this helper dies while watching.
        return WatchForHealthyStart(installRoot, journal, options.RelaunchExePath);
    }

    /// <summary>
    /// Starts the updated version and keeps the update open until that version has
    /// proved it can start - rather than assuming "it spawned" means it worked.
    ///
    /// Three things settle it:
    ///   - the new version writing update-healthy.marker   - the real "it works"
    ///   - update-journal.json having been cleared already  - treated the same way
    ///   - the process this just started exiting without the marker - rolled back
    /// </summary>
    private static int WatchForHealthyStart(string install, Journal journal, string exePath)
    {
        var process = Relaunch(exePath);
        if (process is null)
            return 0;

        var marker = Path.Combine(install, "update-healthy.marker");
        var journalFile = Path.Combine(install, "update-journal.json");
        var deadline = DateTime.UtcNow + HealthyWait;

        while (DateTime.UtcNow < deadline)
        {
            // A missing journal is treated as healthy on the assumption that the new version
            // removed it itself, which counts as its own confirmation.
            if (File.Exists(marker) || !File.Exists(journalFile))
            {
                CleanUpAfterHealthy(install, journal);
                WriteLine("The new version started correctly.", ConsoleColor.Green);
                return 0;
            }

            if (process.HasExited)
            {
                // A just-exited process's filesystem effects may not be visible for a
                // moment - check once more before concluding it never started.
                Thread.Sleep(1000);
                // Only the marker is re-checked after the delay. A journal that has disappeared is
                // not reconsidered at this point.
                if (File.Exists(marker))
                {
                    CleanUpAfterHealthy(install, journal);
                    return 0;
                }

                WriteLine();
                WriteLine("The new version closed before it finished starting - putting the previous version back...", ConsoleColor.Yellow);
                var failures = RollBack(install, journal);
                if (failures.Count > 0)
                {
                    ReportRollbackFailure(failures, journal.BackupPath);
                    WriteLine("Press any key to close...");
                    if (!Console.IsInputRedirected)
                        Console.ReadKey(true);
                    return 2;
                }

                CleanUpAfterHealthy(install, journal);
                WriteLine("The previous version was restored and is starting again.", ConsoleColor.Green);
                Relaunch(exePath);
                // Exit code 3 tells the caller the update was undone and the old version
                // restarted, unlike 2, where restoring failed.
                return 3;
            }

            Thread.Sleep(1000);
        }

        // The new version never exited within the whole wait, it just never wrote the
        // marker. Do not roll back a program that keeps running.
        CleanUpAfterHealthy(install, journal);
        WriteLine("The new version has been running normally; the update is confirmed.", ConsoleColor.Green);
        return 0;
    }

    /// <summary>
    /// Package bookkeeping that is not part of the installation and must never be copied,
    /// checked or deleted as if it were.
    /// </summary>
    private static bool IsPackageMetadata(string relativePath)
    {
        var name = Path.GetFileName(relativePath);
        // Only top-level files count as metadata. A "_manifest.json" inside a subfolder is treated
        // as an ordinary installation file.
        return relativePath.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               (string.Equals(name, "_deleted-files.txt", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "_manifest.json", StringComparison.OrdinalIgnoreCase));
    }

    private static void VerifyStaging(string stagingPath, PackageManifest manifest)
    {
        foreach (var (path, expectedHex) in manifest.Files)
        {
            var staged = SafeCombine(stagingPath, path);
            if (!File.Exists(staged))
                throw new InvalidOperationException($"The update package is incomplete: {path} is missing.");
            if (!HashMatches(staged, expectedHex))
                throw new InvalidOperationException($"The update package is damaged: {path} does not match its recorded checksum.");
        }
    }

    /// <summary>
    /// Re-reads every file actually copied into the live installation and compares it to
    /// the hash the package recorded. Files without a recorded hash are not checked.
    /// </summary>
    private static void VerifyInstalled(string installRoot, PackageManifest manifest, IEnumerable<string> copied)
    {
        foreach (var relative in copied)
        {
            // Manifest keys may use forward slashes while GetRelativePath yields the platform
            // separator, so both spellings are tried. Files found under neither key are skipped.
            var key = relative.Replace('\\', '/');
            if (!manifest.Files.TryGetValue(key, out var expectedHex) && !manifest.Files.TryGetValue(relative, out expectedHex))
                continue;

            if (!HashMatches(SafeCombine(installRoot, relative), expectedHex))
                throw new InvalidOperationException($"{relative} did not match its checksum after being copied");
        }
    }

    private static bool HashMatches(string path, string expectedHex)
    {
        using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        // Trim and the case-insensitive compare accept manifest hashes in either hex case, or with
        // stray whitespace, since Convert.ToHexString yields uppercase.
        return actual.Equals(expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static void WaitForAppToExit(int processId)
    {
        if (processId <= 0)
            return;

        try
        {
            using var process = Process.GetProcessById(processId);
            WriteLine($"Waiting for {Product} to close...");
            // Sixty seconds, then the update aborts before anything has been touched.
            if (!process.WaitForExit(60_000))
                throw new TimeoutException($"{Product} did not close within 60 seconds. Please close it and run the update again.");
        }
        catch (ArgumentException)
        {
            // Already exited.
        }

        Thread.Sleep(500); // give the OS a moment to release file handles
    }

    private static List<string> ReadDeletions(string stagingPath)
    {
        var file = Path.Combine(stagingPath, "_deleted-files.txt");
        if (!File.Exists(file))
            return [];

        return File.ReadAllLines(file)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Where(IsSafeRelativePath)
            .ToList();
    }

    /// <summary>
    /// Deletion entries may only refer to files inside the installation. Anything else
    /// (absolute paths, "..", a drive root) is refused outright rather than "sanitized".
    /// </summary>
    internal static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            return false;

        // A colon is refused so drive-relative forms such as "C:foo" and alternate data streams
        // such as "file:stream" cannot get through, which Path.IsPathRooted alone does not stop.
        if (path.Contains(':'))
            return false;

        var segments = path.Split('/', '\\');
        // Only whole ".." segments are refused; a name such as "..data" is allowed.
        return !segments.Any(segment => segment == "..");
    }

    private static string SafeCombine(string root, string relative)
    {
        if (!IsSafeRelativePath(relative))
            throw new InvalidOperationException($"Refusing an unsafe path in the update: {relative}");

        // The textual check in IsSafeRelativePath is backed by resolving the full path and
        // requiring it to stay under root.
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling such as "install2" from passing as a prefix of
        // "install".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Refusing an unsafe path in the update: {relative}");

        return full;
    }

    /// <summary>
    /// Puts every file the journal says was touched back to what it was. A copy that
    /// fails here is reported and the next one still attempted - a partial rollback is
    /// more likely to leave a bootable installation than an all-or-nothing one.
    /// </summary>
    private static List<string> RollBack(string install, Journal journal)
    {
        var failures = new List<string>();
        foreach (var entry in journal.Entries)
        {
            try
            {
                var target = SafeCombine(install, entry.Path);
                if (entry.Existed)
                {
                    var backup = SafeCombine(journal.BackupPath, entry.Path);
                    // A missing backup is recorded as a failure and the live file left alone,
                    // rather than deleted with nothing to put back.
                    if (!File.Exists(backup))
                    {
                        failures.Add($"{entry.Path} (its backup copy is missing)");
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(backup, target, overwrite: true);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            catch (Exception ex)
            {
                failures.Add($"{entry.Path} ({ex.Message})");
            }
        }
        return failures;
    }

    private static void ReportRollbackFailure(List<string> failures, string backupPath)
    {
        WriteLine();
        WriteLine("THE PREVIOUS VERSION COULD NOT BE FULLY RESTORED.", ConsoleColor.Red);
        // The report lists at most 20 failures, so a badly damaged install does not flood the
        // console.
        foreach (var failure in failures.Take(20))
            WriteLine($"  - {failure}", ConsoleColor.Red);
        WriteLine($"A copy of the previous files is kept at: {backupPath}", ConsoleColor.Yellow);
        WriteLine("Do not delete that folder. Contact your software provider.", ConsoleColor.Yellow);
    }

    private static void CleanUpAfterHealthy(string install, Journal journal)
    {
        TryDeleteFile(Path.Combine(install, "update-journal.json"));
        TryDeleteFile(Path.Combine(install, "update-healthy.marker"));
        // The backup folder goes last, after both bookkeeping files. Failures are swallowed, so
        // leftovers stay on disk without stopping the caller.
        TryDelete(journal.BackupPath);
    }

    private static Process? Relaunch(string exePath)
    {
        if (!File.Exists(exePath))
        {
            WriteLine($"Update finished, but {Product} could not be started automatically.", ConsoleColor.Yellow);
            WriteLine("Please start it from the Desktop shortcut.", ConsoleColor.Yellow);
            return null;
        }

        WriteLine($"Starting {Product}...", ConsoleColor.Cyan);
        return Process.Start(new ProcessStartInfo(exePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exePath)
        });
    }

    private static void TryDelete(string path)
    {
        // All errors are swallowed because this is best-effort cleanup, where a leftover folder
        // does less harm than a crash.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            // A flag followed by another flag, or by nothing, gets an empty value rather than
            // stealing the next flag as its value.
            if (args[i].StartsWith("--"))
            {
                var key = args[i].TrimStart('-');
                result[key] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : "";
            }
        }
        return result;
    }

    private static void WriteLine(string message = "", ConsoleColor? color = null)
    {
        if (color is not null) Console.ForegroundColor = color.Value;
        Console.WriteLine(message);
        if (color is not null) Console.ResetColor();
    }

    private enum RecoverOutcome { Nothing, Healthy, RolledBack, RollbackFailed }
}

/// <summary>
/// Command-line options for the disposable update helper.
/// </summary>
internal record UpdateOptions(string StagingPath, string InstallPath, int WaitForProcessId, string RelaunchExePath)
{
    public static UpdateOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads arguments strictly as key/value pairs two at a time, so a flag given without a
        // value shifts every later pair. Example: "--wait-pid --install X" stores
        // wait-pid="--install".
        for (int i = 0; i + 1 < args.Length; i += 2)
            values[args[i].TrimStart('-')] = args[i + 1];

        string Required(string name)
        {
            if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"Missing required argument --{name}.");
            return value;
        }

        var staging = Required("staging");
        var install = Required("install");
        if (!Directory.Exists(staging))
            throw new DirectoryNotFoundException($"Update files not found at {staging}.");
        if (!Directory.Exists(install))
            throw new DirectoryNotFoundException($"Install folder not found at {install}.");

        // A missing or non-numeric wait-pid leaves pid at zero, which WaitForAppToExit treats as
        // "nothing to wait for".
        int.TryParse(values.GetValueOrDefault("wait-pid"), out var pid);

        return new UpdateOptions(StagingPath: staging,
                                 InstallPath: install,
                                 WaitForProcessId: pid,
                                 RelaunchExePath: Required("relaunch"));
    }
}

/// <summary>
/// One file a hot update is about to disturb, and whether it existed before. The full
/// list is written to <c>update-journal.json</c> in the install folder *before* the first
/// file is copied, so an update that dies halfway leaves behind enough to undo it.
/// </summary>
internal record JournalEntry(string Path, bool Existed);

internal sealed class Journal
{
    public string Version { get; set; } = "";
    public string State { get; set; } = "Applying";
    public string BackupPath { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public List<JournalEntry> Entries { get; set; } = [];

    public void Save(string path)
    {
        // Writing to a temporary file and then moving it over the journal means a crash leaves
        // either the old journal or the new one, never a half-written file.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, UpdaterJson.Default.Journal));
        File.Move(temp, path, overwrite: true);
    }

    public static Journal? TryLoad(string path)
    {
        try
        {
            // An unreadable or corrupt journal counts as "no journal". Recovery then finds nothing
            // to undo.
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), UpdaterJson.Default.Journal) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// The per-file checksums of an update package, written when it was built.
/// </summary>
internal sealed class PackageManifest
{
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    public string? BaseVersion { get; set; }
    public string Kind { get; set; } = "full";
    public Dictionary<string, string> Files { get; set; } = [];

    public static PackageManifest? TryLoad(string path)
    {
        if (!File.Exists(path))
            return null;

        // A file that exists but deserializes to null is an error, unlike a missing manifest,
        // which counts as an older package.
        return JsonSerializer.Deserialize(File.ReadAllText(path), UpdaterJson.Default.PackageManifest)
               ?? throw new InvalidOperationException("The package manifest is empty.");
    }
}
