using System;

namespace RetailPOS.Network.Health;

/// <summary>One row of the Network page: what the server knows about a terminal.</summary>
public sealed record TerminalHealth(
    int TerminalId,
    string Name,
    string MachineName,
    string? AppVersion,
    DateTime? LastSeenUtc,
    int? LatencyMs)
{
    /// <summary>
    /// A terminal is only "online" if it has checked in recently. The grace is deliberately
    /// several times the expected heartbeat interval so one missed ping doesn't flip a till
    /// to "Offline" in front of the server owner.
    /// </summary>
    public bool IsOnline(DateTime nowUtc, int graceSeconds = 90) =>
        LastSeenUtc is { } seen && (nowUtc - seen).TotalSeconds <= graceSeconds;

    /// <summary>
    /// Uses the default 90 s grace: seen 90 s ago is Online, 91 s is Offline. "Never seen" stays
    /// separate from Offline.
    /// </summary>
    public string Status(DateTime nowUtc) =>
        LastSeenUtc is null ? "Never seen" : IsOnline(nowUtc) ? "Online" : "Offline";
}
