using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>A dispenser at a station; its nozzles draw from the tanks.</summary>
public class Pump : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public bool IsActive { get; set; } = true;
    public ICollection<Nozzle> Nozzles { get; set; } = new List<Nozzle>();
}

/// <summary>
/// The owner's sign-off of one pump business day; its totals are copied as they stood then.
/// A signed-off day is locked against edits.
/// </summary>
public class PumpDayApproval : BaseEntity
{
    public DateTime BusinessDay { get; set; }
    public int ApprovedByUserId { get; set; }
    public DateTime ApprovedAt { get; set; }
    public decimal LitersSold { get; set; }
    public decimal SalesAmount { get; set; }
    public decimal CashVariance { get; set; }
    public string? Notes { get; set; }
}

/// <summary>One hose of a pump, metering fuel out of one tank.</summary>
public class Nozzle : BaseEntity
{
    public int PumpId { get; set; }
    public Pump? Pump { get; set; }
    public int TankId { get; set; }
    public Tank? Tank { get; set; }
    public string NozzleNumber { get; set; } = string.Empty;
    public decimal LastMeterReading { get; set; }
    public NozzleStatus Status { get; set; }

    /// <summary>Days between calibration tests; null means no schedule.</summary>
    public int? CalibrationIntervalDays { get; set; }
    public DateTime? LastCalibratedAt { get; set; }
    public string? StampingCertificateNo { get; set; }
    public DateTime? StampingValidUntil { get; set; }
    /// <summary>The meter value at which the totalizer rolls back to zero; null when it never does.</summary>
    public decimal? MeterRolloverAt { get; set; }
    public DateTime? LastMeterReplacedAt { get; set; }
}

/// <summary>
/// A nozzle's meter over one shift: opened at <see cref="OpeningReading"/>, closed when
/// <see cref="ClosingReading"/> is set, priced at <see cref="UnitPriceAtReading"/>.
/// </summary>
public class NozzleShiftReading : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public ShiftSession? ShiftSession { get; set; }
    public int NozzleId { get; set; }
    public Nozzle? Nozzle { get; set; }
    public decimal OpeningReading { get; set; }
    public decimal? ClosingReading { get; set; }
    /// <summary>Liters pumped back into the tank during testing; not a sale.</summary>
    public decimal TestLiters { get; set; }
    public decimal UnitPriceAtReading { get; set; }
    public DateTime RecordedAt { get; set; } = DateTime.Now;
    /// <summary>The fleet vehicle the whole reading was dispensed to, when it was.</summary>
    public int? CreditVehicleId { get; set; }
    public CreditVehicle? CreditVehicle { get; set; }
    /// <summary>Set once the reading is billed.</summary>
    public int? SalesInvoiceId { get; set; }
    public string? PhotoPath { get; set; }
    /// <summary>The salesman who ran the nozzle this shift; null means the shift's own user.</summary>
    public int? SalesmanUserId { get; set; }
}

/// <summary>A fleet customer's credit slip: fuel drawn on account by one of its vehicles.</summary>
public class NozzleCreditSale : BaseEntity
{
    public int ShiftSessionId { get; set; }
    public ShiftSession? ShiftSession { get; set; }
    public int CreditVehicleId { get; set; }
    public CreditVehicle? CreditVehicle { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal LitersSold { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public DateTime SlipDate { get; set; }
    public string? SlipNo { get; set; }
    public DateTime EntryTime { get; set; }
    public int EntryUserId { get; set; }
    /// <summary>Recorded without notifying the fleet.</summary>
    public bool IsEmergencyTransfer { get; set; }
    /// <summary>Set once the slip is billed.</summary>
    public int? SalesInvoiceId { get; set; }
    public decimal? OdometerKm { get; set; }
    public string? PhotoPath { get; set; }
    public string? SignaturePath { get; set; }
    public string? CouponCode { get; set; }
    /// <summary>The salesman the slip is accounted to; null means the shift's own user.</summary>
    public int? SalesmanUserId { get; set; }
}

/// <summary>A calibration test of a nozzle against a measure of known volume.</summary>
public class NozzleTest : BaseEntity
{
    public int NozzleId { get; set; }
    public Nozzle? Nozzle { get; set; }
    public DateTime TestDate { get; set; }
    public string TesterName { get; set; } = string.Empty;
    public decimal OpeningReading { get; set; }
    public decimal ClosingReading { get; set; }
    public decimal DispensedVolume { get; set; }
    public decimal TestContainerVolume { get; set; }
    public decimal VarianceLiters { get; set; }
    public decimal VariancePct { get; set; }
    public bool Passed { get; set; }
    /// <summary>The test fuel was poured back into the tank.</summary>
    public bool IsRetanked { get; set; }
    public string? Notes { get; set; }
}
