using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>A fuel product's pump price from <see cref="EffectiveFrom"/> until the next one.</summary>
public class FuelPrice : BaseEntity
{
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal PricePerLiter { get; set; }
    public DateTime EffectiveFrom { get; set; }
}

/// <summary>Fuel sold over the counter in a shift, billed as its own sales invoice.</summary>
public class FuelCounterSale : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Liters { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public int SalesInvoiceId { get; set; }
    public DateTime SoldAt { get; set; }
    public int UserId { get; set; }
    /// <summary>Already counted in the shift's settlement.</summary>
    public bool AppliedToSettlement { get; set; }
}

/// <summary>A prepaid fuel coupon; spent against credit slips until its balance is used up.</summary>
public class FuelCoupon : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public decimal Value { get; set; }
    public decimal Balance { get; set; }
    public DateTime IssuedOn { get; set; }
    public DateTime? ExpiresOn { get; set; }
    public bool IsBlocked { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Fuel issued for the station's own use (generator, vehicles) during a shift.</summary>
public class FuelOwnUse : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Liters { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Amount { get; set; }
    public string IssuedTo { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime IssuedAt { get; set; }
    public int UserId { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public bool AppliedToSettlement { get; set; }
}

/// <summary>A fleet customer's per-liter discount, on one product or (ProductId null) on all.</summary>
public class FleetRate : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? ProductId { get; set; }
    public decimal DiscountPerLiter { get; set; }
    public bool IsActive { get; set; } = true;
    public int? CreditVehicleId { get; set; }
    public decimal? FixedPricePerLiter { get; set; }
}

/// <summary>A driver allowed to draw fuel on a fleet customer's account.</summary>
public class CreditDriver : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    /// <summary>The vehicle the driver is tied to; null when the driver may fill any of the fleet's.</summary>
    public int? CreditVehicleId { get; set; }
    public CreditVehicle? CreditVehicle { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CnicOrLicenseNo { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A fleet customer's vehicle that may fill on credit. Limits are optional; null means no limit.
/// </summary>
public class CreditVehicle : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int VehicleCode { get; set; }
    public string PlateNumber { get; set; } = string.Empty;
    public string VehicleType { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public decimal? DailyLimitLiters { get; set; }
    public decimal? MonthlyLimitLiters { get; set; }
    public decimal? MonthlyLimitAmount { get; set; }
    public decimal? WeeklyLimitLiters { get; set; }
    /// <summary>The fuel tag or card code the slip entry looks the vehicle up by.</summary>
    public string? TagCode { get; set; }
}
