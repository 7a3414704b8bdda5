using System.Collections.Concurrent;

namespace RetailPOS.Infrastructure.RemoteData;

// Which tables a change has touched since the last publish.
//
// Publishing is gated on this, so an idle shop sends nothing.
//
// It must be fed from every write site in a branch's POS. A missed site is not an error
// or a warning: the branch simply stops publishing that table. So mark liberally: marking
// an unchanged table costs one read and nothing else.
public static class CopyDirtyTables
{
    /// <summary>
    /// A concurrent set; the byte is never read. Names ignore case, so "Sales" and "sales" are one
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Dirty =
        new(StringComparer.OrdinalIgnoreCase);

    // Idempotent on purpose: marking twice hands back the same set as marking once.
    public static void Mark(string table)
    {
        // Null or empty names are dropped silently.
        if (!string.IsNullOrEmpty(table))
            Dirty[table] = 0;
    }

    // Snapshot-and-clear: a change marked mid-publish is not lost, it simply waits
    // for the next cycle. Marking after this returns still lands in Dirty.
    public static IReadOnlyCollection<string> Take()
    {
        var taken = Dirty.Keys.ToList();
        // Removes only the snapshotted keys, so a table first marked after the ToList stays dirty
        // for the next Take.
        foreach (var t in taken) Dirty.TryRemove(t, out _);
        return taken;
    }

    public static bool Any => !Dirty.IsEmpty;
}
