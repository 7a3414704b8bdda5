namespace RetailPOS.Domain.Entities;

/// <summary>
/// Lifecycle of a single <c>PackSerial</c>. Only <see cref="InStock"/> is a state
/// BreakPack itself will consume from — Decommissioned (Demo 3) is modeled now, not deferred,
/// so that PackFamily.CheckUsage's deletion guard doesn't have to be revisited when it lands.
/// </summary>
public enum PackSerialStatus
{
    /// <summary>
    /// InStock is 0, so an unset serial is in the one state BreakPack consumes.
    /// </summary>
    InStock = 0,
    Sold = 1,
    ReturnedToSupplier = 2,
    Decommissioned = 3,
    /// <summary>Received and on the shelf, not yet sold.</summary>
    OnShelf = 4,
    WrittenOff = 5,
}
