/*
 * Carries what a terminal needs to reach the shop's server: shop and server identity, candidate
 * addresses, SQL settings and credentials. The pairing codec serializes it to JSON and rejects any
 * Version other than 1.
 */
using System;
using RetailPOS.Network.Discovery;

namespace RetailPOS.Network.Pairing;

/// <summary>What the server generates and the terminal consumes.</summary>
public sealed class PairingPackage
{
    public int Version { get; set; } = 1;
    public string ShopName { get; set; } = "";
    public string ShopId { get; set; } = "";

    public string ServerDeviceId { get; set; } = "";
    public string ServerMachineName { get; set; } = "";
    public string? LastKnownIp { get; set; }
    public string? VpnIp { get; set; }
    public string? InstanceName { get; set; }
    public int Port { get; set; } = 1433;
    public string DatabaseName { get; set; } = "RetailPOS";
    public string SqlLogin { get; set; } = "";
    public string SqlPassword { get; set; } = "";
    public int DiscoveryPort { get; set; } = DiscoveryProtocol.UdpPort;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresUtc { get; set; } = DateTime.UtcNow.AddHours(24);

    /// <summary>
    /// Strictly greater, so a package is still valid at the exact expiry instant; by default that
    /// instant is 24 hours after construction.
    /// </summary>
    public bool IsExpired(DateTime nowUtc) => nowUtc > ExpiresUtc;
}
