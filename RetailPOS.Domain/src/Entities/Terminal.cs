/*
 * Records a registered till or workstation, how its machine is identified, the warehouse it may be
 * tied to, and the last heartbeat it reported.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A registered till / workstation.</summary>
public class Terminal : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string? MachineGuid { get; set; }
    public bool IsHostTerminal { get; set; }
    /// <summary>
    /// Null when the terminal is tied to no station warehouse.
    /// </summary>
    public int? StationWarehouseId { get; set; }

    // Heartbeat: null until the terminal has reported.
    public DateTime? LastSeenAtUtc { get; set; }
    public string? AppVersion { get; set; }
    public string? LastIp { get; set; }
    public int? LatencyMs { get; set; }
}
