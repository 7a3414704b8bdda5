using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RetailPOS.Network.Health;

/// <summary>
/// Identity that survives an IP change — stored IPs are NEVER treated as identity (DHCP
/// reassignment would otherwise point the till at the wrong shop, the cardinal sin).
///
/// Devices are matched by their own GUID, which survives DHCP. An IP change is recorded,
/// never silently trusted.
/// </summary>
public sealed class DeviceRegistry
{
    public List<Entry> Devices { get; set; } = new();

    /// <summary>Remember what IP a device was last seen at. Returns the previous IP if it changed.</summary>
    public string? Remember(string deviceId, string machineName, string? ip, string? mac,
        string role, DateTime nowUtc)
    {
        // Matched by DeviceId alone (ordinal comparison); machine name and IP never decide
        // identity.
        var e = Devices.FirstOrDefault(d => d.DeviceId == deviceId);
        string? previous = null;
        if (e is null)
        {
            e = new Entry { DeviceId = deviceId };
            Devices.Add(e);
        }
        else if (ip is not null && e.LastIp is not null && e.LastIp != ip)
        {
            // A previous IP is returned only when both old and new are known and differ. A first
            // sighting or a null ip returns null.
            previous = e.LastIp;
            // History keeps at most 10 distinct IPs and drops the oldest first. Returning to a
            // listed IP neither re-adds nor reorders it.
            if (!e.PreviousIps.Contains(e.LastIp)) e.PreviousIps.Add(e.LastIp);
            if (e.PreviousIps.Count > 10) e.PreviousIps.RemoveAt(0);
        }
        e.MachineName = machineName;
        // A null mac or ip keeps the stored value; machine name and role are always overwritten.
        e.Mac = mac ?? e.Mac;
        e.LastIp = ip ?? e.LastIp;
        e.Role = role;
        e.LastSeenUtc = nowUtc;
        return previous;
    }

    public static DeviceRegistry Load(string path)
    {
        try
        {
            // A missing, unreadable or corrupt file yields an empty registry, so startup never
            // fails here; the next Save replaces it.
            if (!File.Exists(path)) return new();
            return JsonSerializer.Deserialize<DeviceRegistry>(File.ReadAllText(path)) ?? new();
        }
        catch { return new(); }
    }

    public void Save(string path)
    {
        // path needs a directory part for the directory to be created.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public sealed class Entry
    {
        public string DeviceId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string? Mac { get; set; }
        public string? WindowsMachineGuid { get; set; }
        public string? LastIp { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public List<string> PreviousIps { get; set; } = new();
        public string Role { get; set; } = "Unknown";    // Server or Terminal
    }
}
