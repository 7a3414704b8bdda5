using System.Text;
using System.Text.Json;

namespace RetailPOS.Network.Discovery;

/// <summary>
/// The discovery wire format, shared by both machines so the two sides can never drift apart.
///
/// It is plain UTF-8 JSON over a single UDP datagram. It is deliberately small, human-readable in a
/// packet capture, and ignores any fields it does not recognise, so a newer version can add fields
/// without breaking an older one. It carries nothing secret: a device id, a name, an address and a
/// port are things anyone on the network can already see in its own ARP and DNS caches.
/// </summary>
public static class DiscoveryProtocol
{
    /// <summary>The UDP port the broadcast is sent to.</summary>
    public const int UdpPort = 47831;

    /// <summary>Largest datagram either side will read or write. Comfortably under the path MTU.</summary>
    public const int MaxDatagram = 1024;

    /// <summary>
    /// A null shopId is written as JSON null rather than left out. TryParseRequest reads a
    /// non-string "shop" as no shop, so null and absent mean the same thing.
    /// </summary>
    public static byte[] BuildRequest(string? shopId = null)
    {
        var request = new Dictionary<string, object?>
        {
            ["t"] = "bq-who",   // message type
            ["v"] = 1,          // protocol version
            ["shop"] = shopId,  // may be absent - then every shop on the network may answer
        };
        return JsonSerializer.SerializeToUtf8Bytes(request);
    }

    public static bool TryParseRequest(ReadOnlySpan<byte> data, out Request? request)
    {
        request = null;
        // Empty or oversized datagrams are dropped before parsing, so each packet costs at most
        // MaxDatagram bytes of JSON work.
        if (data.Length == 0 || data.Length > MaxDatagram) return false;
        try
        {
            using var doc = JsonDocument.Parse(data.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("t", out var t) || t.GetString() != "bq-who") return false;

            string? shop = null;
            if (root.TryGetProperty("shop", out var s) && s.ValueKind == JsonValueKind.String)
                shop = s.GetString();

            request = new Request(shop);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// These key names must match the ones TryParseReply reads; renaming one side makes that field
    /// silently fall back to its default. SeenFromIp is deliberately left out of the payload.
    /// </summary>
    public static byte[] BuildReply(Beacon beacon)
    {
        var payload = new
        {
            t = "bq-here",
            v = 1,
            id = beacon.DeviceId,
            machine = beacon.MachineName,
            shop = beacon.ShopId,
            shopName = beacon.ShopName,
            port = beacon.SqlPort,
            inst = beacon.InstanceName,
            db = beacon.DatabaseName,
            app = beacon.AppVersion,
            ips = beacon.Addresses,
        };
        var json = JsonSerializer.Serialize(payload);
        return Encoding.UTF8.GetBytes(json);
    }

    public static bool TryParseReply(ReadOnlySpan<byte> data, out Beacon? beacon)
    {
        beacon = null;
        if (data.Length == 0 || data.Length > MaxDatagram) return false;
        try
        {
            using var doc = JsonDocument.Parse(data.ToArray());
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return false;
            if (!r.TryGetProperty("t", out var t) || t.GetString() != "bq-here") return false;

            // Missing or non-string fields become "", never null, so the Beacon's string
            // properties always hold a value.
            string Str(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "")
                : "";

            var id = Str("id");
            if (id.Length == 0) return false; // a beacon without an id is useless for confirming "is this the right server"

            var ips = new List<string>();
            // Non-string items are skipped. A missing or non-array "ips" gives an empty Addresses
            // array.
            if (r.TryGetProperty("ips", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String) ips.Add(item.GetString()!);

            // SeenFromIp stays null here for the caller to fill. Port falls back to 1433 when it
            // is absent or not an Int32. InstanceName stays null when absent, which marks a
            // default instance.
            beacon = new Beacon
            {
                DeviceId = id,
                MachineName = Str("machine"),
                ShopId = Str("shop"),
                ShopName = Str("shopName"),
                SqlPort = r.TryGetProperty("port", out var port) && port.TryGetInt32(out var p) ? p : 1433,
                InstanceName = r.TryGetProperty("inst", out var inst) && inst.ValueKind == JsonValueKind.String
                                   ? inst.GetString()
                                   : null,
                DatabaseName = Str("db"),
                AppVersion = Str("app"),
                Addresses = ips.ToArray(),
            };
            return true;
        }
        catch (JsonException) { return false; }
    }

    public sealed record Request(string? ShopId);

    /// <summary>
    /// What the server PC announces about itself. <see cref="SeenFromIp"/> is never serialised -
    /// it is filled in by the client from the UDP packet's own source address, because that is the
    /// one address the client can be sure actually reached the box.
    /// </summary>
    public sealed class Beacon
    {
        /// <summary>
        /// The server's configured instance name, or null for a default SQL Server instance.
        /// </summary>
        public string? InstanceName { get; set; }

        /// <summary>
        /// Where the <c>bq-here</c> datagram came from. Set by the client, never serialised.
        /// </summary>
        public string? SeenFromIp { get; set; }

        public string DeviceId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string ShopId { get; set; } = "";
        public string ShopName { get; set; } = "";
        /// <summary>
        /// Same default as the parse fallback, so a missing port reads the same on both paths.
        /// </summary>
        public int SqlPort { get; set; } = 1433;
        public string DatabaseName { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string[] Addresses { get; set; } = Array.Empty<string>();
    }
}
