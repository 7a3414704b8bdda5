using System.Globalization;
using System.IO;
using System.Text;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Always-on file log for the client, because once the POS is in a shop's hands nobody runs a
/// debugger.
///
/// <para><b>Lives in <c>%ProgramData%</c></b>, not Documents: the file has to survive a technician
/// updating, repairing or reinstalling the app.</para>
///
/// <para>Each write is a single <c>File.AppendAllText</c> under a process-wide lock, so nothing ever
/// holds the file open between writes — a technician can delete it or replace the folder at any time
/// without the app noticing. A failed write is swallowed: diagnostics must never themselves throw.</para>
/// </summary>
public static class CrashLog
{
    /// <summary>
    /// Whole days of files kept behind today's date; with 14 and today the 20th, files dated the
    /// 6th or later survive and the 5th and earlier are deleted.
    /// </summary>
    public const int KeepDays = 14;

    private static readonly object Gate = new();
    /// <summary>
    /// MinValue never equals a real date, so the first write after start always runs a sweep.
    /// </summary>
    private static DateTime _lastSweepDate = DateTime.MinValue;
    private static string? _folderOverride;

    /// <summary>
    /// <c>logs</c> under the app's common data folder.
    ///
    /// <para>Resolved per call rather than cached, so a data-root change makes the very next
    /// <see cref="Write"/> land in the new root's <c>logs/</c> with no restart.
    /// <see cref="_folderOverride"/> stays the way tests steer.</para>
    /// </summary>
    public static string Folder => _folderOverride ?? Path.Combine(AppBrand.CommonDataFolder, "logs");

    /// <summary>Test hook — point the log somewhere disposable without touching ProgramData.</summary>
    /// <remarks>
    /// Also drops the once-per-day sweep, so the next write runs it again.
    /// </remarks>
    public static void UseFolderForTests(string folder)
    {
        lock (Gate)
        {
            _folderOverride = folder;
            _lastSweepDate = DateTime.MinValue;
        }
    }

    /// <remarks>One file per day.</remarks>
    public static string FileFor(DateTime day) => Path.Combine(Folder, $"app-{day:yyyyMMdd}.log");

    /// <summary>Logs a caught exception, or an exception that escaped a handler's own guard.</summary>
    public static void Error(string source, Exception? ex) => Write("ERROR", source, ex?.ToString() ?? "(no exception object)");

    public static void Info(string source, string message) => Write("INFO", source, message);

    public static void Write(string level, string source, string message)
    {
        try
        {
            // Local time drives both the timestamp and the file name, so a line written just after
            // midnight opens the next day's file.
            var now = DateTime.Now;
            var text = new StringBuilder()
                .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(' ').Append(level).Append(" [").Append(source).Append("] ")
                .Append("(thread ").Append(Environment.CurrentManagedThreadId).Append(") ")
                .AppendLine(message)
                .ToString();

            lock (Gate)
            {
                // Recreated on every write so a folder deleted while the till runs comes back on
                // the next line.
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FileFor(now), text, Encoding.UTF8);

                // The sweep runs at most once per calendar day, on the first write of that day,
                // inside the lock so two threads never sweep together.
                if (_lastSweepDate != now.Date)
                {
                    _lastSweepDate = now.Date;
                    SweepOldFiles(now);
                }
            }
        }
        catch (Exception)
        {
            // The handler threw — a full disk, a path that stopped being writable while the
            // till was running. Nowhere left to report it; carrying on is the only option.
        }
    }

    private static void SweepOldFiles(DateTime now)
    {
        try
        {
            // Only the date part counts, so a file's age is measured in whole days regardless of
            // the time of the write.
            var cutoff = now.Date.AddDays(-KeepDays);

            foreach (var path in Directory.EnumerateFiles(Folder, "app-*.log"))
            {
                try
                {
                    var stem = Path.GetFileNameWithoutExtension(path);
                    // Skips names like "app-20240101-old.log" that match the wildcard but are not
                    // exactly one dated daily file.
                    if (stem.Length != "app-yyyyMMdd".Length) continue;

                    // The culture argument is null, so the current culture is used; a stem that is
                    // not eight digits of a valid date is left alone rather than deleted.
                    if (!DateTime.TryParseExact(stem["app-".Length..], "yyyyMMdd",
                            null, DateTimeStyles.None, out var day))
                        continue;

                    if (day < cutoff)
                        File.Delete(path);
                }
                catch
                {
                    // A file held open by a running `tail`, or a permission that changed — skip it,
                    // the rest of the sweep still matters.
                }
            }
        }
        catch
        {
            // Directory vanished under us — nothing to sweep.
        }
    }
}
