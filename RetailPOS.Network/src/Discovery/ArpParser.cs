/*
 * Turns the text of an `arp -a` listing into a map from IPv4 address to upper-case MAC, dropping
 * broadcast and IPv4 multicast entries.
 */
using System.Text.RegularExpressions;

namespace RetailPOS.Network.Discovery;

public static class ArpParser
{
    // One row of `arp -a`: IP address, dash-separated MAC address, entry type.
    private static readonly Regex Line = new(
        @"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+([0-9a-fA-F]{2}(?:-[0-9a-fA-F]{2}){5})\s+(\w+)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    public static Dictionary<string, string> Parse(string output)
    {
        var map = new Dictionary<string, string>();
        // Null output is matched as empty, so the map comes back empty.
        foreach (Match m in Line.Matches(output ?? ""))
        {
            var mac = m.Groups[2].Value.ToUpperInvariant();
            if (mac == "FF-FF-FF-FF-FF-FF" || mac.StartsWith("01-00-5E", StringComparison.Ordinal)) continue;
            // An IP listed twice keeps the MAC from its last row.
            map[m.Groups[1].Value] = mac; // upper-case, dash-separated
        }
        return map;
    }
}
