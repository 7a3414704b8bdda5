namespace RetailPOS.Domain.Entities;

/// <summary>
/// Fuel station mode — opt-in feature for businesses selling fuel by the
/// liter through pump/dispenser nozzles. Everything in this file is
/// additive and sits on top of the normal POS flow.
/// </summary>

/// <summary>Physical fuel dispenser unit (multiple nozzles).</summary>
public class FuelDispenser : BaseEntity
{
    /// <summary>
    /// Free-text display label; the code here imposes no uniqueness or format rule on it.
    /// </summary>
    public string Name { get; set; } = null!;          // "Dispenser 1"
}

/// <summary>Individual nozzle tied to a fuel product.</summary>
public class FuelNozzle : BaseEntity
{
    public int FuelDispenserId { get; set; }
    public FuelDispenser FuelDispenser { get; set; } = null!;

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    public string Name { get; set; } = null!;          // "Nozzle 1"
    /// <summary>
    /// Grade for this nozzle; readings carry their own copy so a reading keeps the grade it was
    /// taken under.
    /// </summary>
    public byte GradeNumber { get; set; }
}

/// <summary>One row per nozzle per fuel shift (cashier watchkeep).</summary>
public class NozzleShiftReading : BaseEntity
{
    public int ShiftId { get; set; }
    public Shift Shift { get; set; } = null!;

    public int NozzleId { get; set; }
    public FuelNozzle Nozzle { get; set; } = null!;

    /// <summary>
    /// Copied grade at reading time, so later edits to the nozzle's grade do not rewrite past
    /// shifts.
    /// </summary>
    public byte GradeNumber { get; set; }

    public decimal OpeningReading { get; set; }
    /// <summary>
    /// Null means the shift reading is still open; pending-activity checks treat any null here as
    /// unfinished work.
    /// </summary>
    public decimal? ClosingReading { get; set; }

    /// <summary>
    /// Nozzle-meter liters consumed by credit sales during the shift. The
    /// mechanical meter still advances with every pump event, so closing meter
    /// minus opening meter must include these liters to reconcile cash drawer.
    /// </summary>
    public decimal CreditLiters { get; set; }

    /// <summary>
    /// Null until the shift is reconciled; a value here is the cash-drawer difference for this
    /// nozzle.
    /// </summary>
    public decimal? CashVariance { get; set; }

    /// <summary>
    /// Links this reading to the sales invoice that recorded the corresponding
    /// cash transaction for end-shift reconciliation.
    /// </summary>
    public int? SalesInvoiceId { get; set; }
}

/// <summary>Credit-to-account fuel sale — posts straight to a corporate customer ledger.</summary>
public class NozzleCreditSale : BaseEntity
{
    public int NozzleId { get; set; }
    public FuelNozzle Nozzle { get; set; } = null!;

    public int ShiftId { get; set; }

    public int CustomerId { get; set; }

    /// <summary>
    /// Defaults to UTC now, so callers that skip setting it get server UTC time, not local time.
    /// </summary>
    public DateTime SaleTime { get; set; } = DateTime.UtcNow;
    public string? VehicleNumber { get; set; }
    public string? Remarks { get; set; }

    /// <summary>
    /// ID of the sales invoice that recorded this credit sale.
    /// </summary>
    public int? SalesInvoiceId { get; set; }

    /// <summary>
    /// Price per unit at this specific moment, so existing historic credit
    /// sales cannot drift if the fuel tank product changes pricing.
    /// </summary>
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Marks credit sales entered by hand rather than from a pump event.
    /// </summary>
    public bool IsManualAdjustment { get; set; }
}

/// <summary>Learned OCR template per fuel station.</summary>
public class FuelOcrProfile : BaseEntity
{
    /// <summary>
    /// Starts at 1 for a new profile.
    /// </summary>
    public int TemplateVersion { get; set; } = 1;
}
