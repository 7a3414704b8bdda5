using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A delivery vehicle carrying fuel to retail stations. Unlike Tank, ownership
/// here is a real property (owned hauler vs. a hired third-party one), because
/// nothing in the retail-station entities carries that distinction.
/// </summary>
public enum TankerOwnership
{
    Owned = 0,
    Rented = 1
}

/// <summary>
/// TankerStatus shares names with FuelTripStatus but not numbers: Loaded is 1 here and 0 there.
/// </summary>
public enum TankerStatus
{
    Available = 0,
    Loaded = 1,
    InTransit = 2,
    PartiallyDelivered = 3,
    FullyDelivered = 4,
    UnderMaintenance = 5
}
