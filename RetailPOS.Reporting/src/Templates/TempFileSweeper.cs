namespace RetailPOS.Reporting.Templates;

/// <summary>
/// Garbage collection for the temp folders the printers render into.
///
/// Each print writes its pages to uniquely-named files. A file can survive a fault, and over a
/// long-running till that quietly fills the temp folder.
///
/// The sweep deliberately ignores files written recently, so a file still in use is never
/// pulled out from under its owner.
/// </summary>
public static class TempFileSweeper
{
    /// <summary>
    /// Folders already swept in this process; comparison ignores case to match Windows paths.
    /// </summary>
    private static readonly HashSet<string> Swept = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object SweepGate = new();

    /// <summary>Delete a temp file, ignoring failure.</summary>
    public static void TryDelete(string? path)
    {
        // File.Exists is false for null, so a null path is a no-op.
        try { if (File.Exists(path)) File.Delete(path!); }
        catch { }          // locked by a viewer window, or already gone
    }

    /// <summary>
    /// Sweep a folder at most once per process.
    /// </summary>
    public static void SweepOnce(string folder, TimeSpan? olderThan = null)
    {
        lock (SweepGate)
        {
            // Only the first caller for a folder sweeps; the sweep itself runs outside the lock so
            // other prints are not held up.
            if (!Swept.Add(folder)) return;
        }
        // Default age is one day.
        Sweep(folder, olderThan ?? TimeSpan.FromDays(1));
    }

    /// <summary>Delete files in a folder that haven't been touched in <paramref name="olderThan"/>.</summary>
    public static int Sweep(string folder, TimeSpan olderThan)
    {
        var removed = 0;
        try
        {
            if (!Directory.Exists(folder)) return 0;
            var cutoff = DateTime.UtcNow - olderThan;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                try
                {
                    // Files written at or after the cutoff are kept; with the one-day default, a
                    // file written 23 hours ago stays.
                    if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                    File.Delete(file);
                    removed++;
                }
                catch { /* one locked file should not stop the rest */ }
            }
        }
        catch { /* best-effort; leaving a temp file is harmless */ }
        return removed;
    }
}
