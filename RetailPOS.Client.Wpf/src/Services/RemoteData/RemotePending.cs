using System.IO;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// Remote laptop only: entries created at the shop that have not finished there yet, so that lookups
/// (parties, products, the day's sales, voucher numbers) keep working while the hub is unreachable.
/// Reads the Outbox file.
/// </summary>
public static class RemotePending
{
    /// <summary>
    /// Queued creates for a hub table (rows carry temporary Ids &lt; 0), oldest first.
    /// </summary>
    public static IReadOnlyList<(int TempId, int? RealId, T Row)> Creates<T>(string hubLabel, string arg)
    {
        // Checking for the file first keeps a lookup from creating an empty outbox, because the
        // RemoteOutbox constructor creates it.
        if (!RemoteDataStatus.IsLaptop || !File.Exists(RemoteDataStore.OutboxDatabase)) return Array.Empty<(int, int?, T)>();
        var list = new List<(int, int?, T)>();
        int tempId = default;
        try
        {
            var ob = new RemoteOutbox(RemoteDataStore.OutboxDatabase);
            // Only the 200 newest rows are looked at, so older queued creates drop out of lookups.
            foreach (var i in ob.List(limit: 200))
            {
                if (i.HubLabel != hubLabel || i.TempId is not { } t0) continue;
                tempId = t0;
                if (i.Status is "rejected" or "cancelled") continue;
                // Applied rows stay for a while, until the next copy shows them.
                if (i.Status == "applied" && i.UpdatedUtc < DateTime.UtcNow.AddMinutes(-10)) continue;
                var cmd = JsonSerializer.Deserialize<RemoteCommand>(i.Json, RemoteCodec.Json);
                if (cmd is null || !cmd.Args.TryGetValue(arg, out var el)) continue;
                if (JsonSerializer.Deserialize<T>(el, RemoteCodec.Json) is { } row) list.Add((tempId, i.RealId, row));
            }
        }
        catch { /* outbox unreadable: show what was read */ }
        // List returns newest first, so reversing gives oldest first.
        list.Reverse(); // oldest first, to match the copied order
        return list;
    }

    public static int? RealIdOf(int tempId)
    {
        // Only negative ids are temporary; 0 and positive ids return null without opening the
        // file. The result is also null while the hub has not reported a RealId.
        if (tempId >= 0 || !File.Exists(RemoteDataStore.OutboxDatabase)) return null;
        try { return new RemoteOutbox(RemoteDataStore.OutboxDatabase).List().FirstOrDefault(i => i.TempId == tempId)?.RealId; }
        catch { return null; }
    }
}
