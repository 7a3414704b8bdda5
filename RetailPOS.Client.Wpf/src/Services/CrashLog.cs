/*
 * Appends timestamped lines to one log file per local day under the common data folder and deletes
 * files older than KeepDays. Write formats the line outside the lock. Then, under Gate, it appends
 * the line and, on the first write of each new date, sweeps old files, so writes from several
 * threads in this process don't interleave. Every failure is swallowed, so callers never see an
 * exception from logging.
 */
using RetailPOS.Domain.Branding;
using System.IO;
using System.Text;

namespace RetailPOS.Client.Wpf.Services;

public static class CrashLog
{
    public const int KeepDays = 14;             // files are named app-yyyyMMdd.log
    private static readonly object Gate = new();
    private static DateTime _lastSweepDate = DateTime.MinValue;

    private static string? _folderOverride;     // tests only

    public static string Folder =>
        _folderOverride ?? Path.Combine(AppBrand.CommonDataFolder, "logs");

    /// <summary>Redirect the log (and force a re-sweep) - for tests; normal code never calls this.</summary>
    public static void UseFolderForTests(string folder)
    {
        lock (Gate)
        {
            _folderOverride = folder;
            _lastSweepDate = DateTime.MinValue;   // make the next write re-sweep the new folder
        }
    }

    public static string FileFor(DateTime day) => Path.Combine(Folder, $"app-{day:yyyyMMdd}.log");

    /// <summary>
    /// A null exception still produces an ERROR line, with a placeholder text.
    /// </summary>
    public static void Error(string source, Exception ex) => Write("ERROR", source, ex?.ToString() ?? "(no exception object)");

    public static void Info(string source, string message) => Write("INFO", source, message);

    public static void Write(string level, string source, string message)
    {
        try
        {
            var now = DateTime.Now;
            var sb = new StringBuilder();
            // Each line carries local time to the millisecond, the level, the source and the id of
            // the writing thread.
            sb.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                .Append(level).Append(" [").Append(source).Append("] ")
                .Append("(thread ").Append(Environment.CurrentManagedThreadId).Append(") ")
                .AppendLine(message);

            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The file is chosen from the same local time that is stamped on the line, so a
                // write just after midnight goes to the new day's file.
                File.AppendAllText(FileFor(now), sb.ToString(), Encoding.UTF8);
                if (_lastSweepDate != now.Date)      // once per process day, not per write
                {
                    _lastSweepDate = now.Date;
                    SweepOldFiles(now);
                }
            }
        }
        catch { /* logging must never crash the app */ }
    }

    private static void SweepOldFiles(DateTime now)
    {
        try
        {
            // On day D the cutoff is D minus 14, so a file dated D minus 15 is deleted while one
            // dated D minus 14 is kept.
            var cutoff = now.Date.AddDays(-KeepDays);
            foreach (var path in Directory.EnumerateFiles(Folder, "app-*.log"))
            {
                try
                {
                    var name = Path.GetFileNameWithoutExtension(path); // app-yyyyMMdd
                    // Only names of exactly twelve characters, app- plus eight date digits, that
                    // parse as a date are considered; other files matching the pattern are left
                    // alone. A failure on one file does not stop the sweep of the rest.
                    if (name.Length == 12 && DateTime.TryParseExact(name[4..], "yyyyMMdd", null,
                            System.Globalization.DateTimeStyles.None, out var day) && day < cutoff)
                        File.Delete(path);
                }
                catch { }
            }
        }
        catch { }
    }
}
