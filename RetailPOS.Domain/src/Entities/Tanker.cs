using System.ComponentModel.DataAnnotations.Schema;
using RetailPOS.Domain.Common;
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
    UnderMaintenance = 5,
    // Other names the services use for the same states.
    Maintenance = UnderMaintenance,
    InMaintenance = UnderMaintenance,
    Idle = Available,
    Empty = Available,
    OnTrip = Loaded,
    OnRoute = PartiallyDelivered,
    Delivered = FullyDelivered,
    /// <summary>Assigned to a trip that is planned but not loaded yet.</summary>
    Assigned = 6,
}

/// <summary>
/// A road tanker of the fuel-distribution fleet. Its stock is kept in its own warehouse;
/// its status follows the trip it is on.
/// </summary>
public class Tanker : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RegistrationNo { get; set; } = string.Empty;
    public string VehicleType { get; set; } = string.Empty;
    public decimal CapacityLiters { get; set; }
    public bool AllowMixedProducts { get; set; }
    public TankerOwnership Ownership { get; set; }
    public int? DriverEmployeeId { get; set; }
    [ForeignKey(nameof(DriverEmployeeId))]
    public Employee? Driver { get; set; }
    public int? AssistantEmployeeId { get; set; }
    [ForeignKey(nameof(AssistantEmployeeId))]
    public Employee? Assistant { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public int WarehouseId { get; set; }
    public TankerStatus Status { get; set; }
    public ICollection<TankerCompartment> Compartments { get; set; } = new List<TankerCompartment>();
}

/// <summary>One compartment of a tanker, optionally set aside for one product.</summary>
public class TankerCompartment : BaseEntity
{
    public int TankerId { get; set; }
    public Tanker? Tanker { get; set; }
    public int CompartmentNo { get; set; }
    public decimal CapacityLiters { get; set; }
    public int? ProductId { get; set; }
}
