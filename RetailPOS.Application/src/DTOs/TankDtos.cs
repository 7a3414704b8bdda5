namespace RetailPOS.Application.DTOs;

/// <summary>
/// The stated-litres guard keeps LandedCostPerLiter from dividing by zero, and a zero or negative
/// stated quantity drops the freight altogether. For example, UnitCost 100, Freight 500 and 1,000
/// stated litres give 100 + 0.5 = 100.5, rounded to four places. FreightOnSupplierBill is not
/// consulted, so freight is added whoever was paid. The trailing parameters all default, so callers
/// that pass only the first ten arguments still compile.
/// </summary>
public record TankReceiptDto(
    int Id,
    string TankName,
    string SupplierName,
    DateTime ReceiptDate,
    decimal DipBeforeLiters,
    decimal DipAfterLiters,
    decimal SupplierStatedQuantityLiters,
    decimal VarianceLiters,
    string? PurchaseInvoiceNo,
    decimal TotalCost,
    TankDecantingCheckDto? Decanting = null,
    int? ShortClaimPurchaseReturnId = null,
    int TankId = 0,
    int SupplierId = 0,
    decimal UnitCost = 0m,
    string? PaymentMode = null,
    string? SupplierInvoiceNo = null,
    bool CostPending = false,
    decimal Freight = 0m,
    bool FreightOnSupplierBill = true,
    string? FreightPaidTo = null)
{
    /// <summary>
    /// Landed cost per litre when the receipt carries freight: the cost price
    /// plus the freight spread over the stated litres. With no freight this
    /// is simply the cost price, and with nothing stated it is the unit cost.
    /// </summary>
    public decimal LandedCostPerLiter => SupplierStatedQuantityLiters > 0
        ? Math.Round(UnitCost + Freight / SupplierStatedQuantityLiters, 4)
        : UnitCost;
    /// <summary>True when a short-claim purchase return has been linked to this receipt.</summary>
    public bool IsShortClaimed => ShortClaimPurchaseReturnId.HasValue;
}

/// <summary>
/// Step 1 of 2 — the lorry's decanting-time check, captured while the tanker is
/// still on site (per the documented PETROL_FORM workflow, this is what protects the seal
/// evidence before the lorry drives away). Every field optional: a supervisor may record
/// it later in the day via the "complete form" flow.
/// </summary>
public record TankDecantingCheckDto(
    string? TankLorryNo = null,
    string? DriverName = null,
    string? SealNumbers = null,
    bool? SealsIntact = null,
    decimal? InvoiceDensity = null,
    decimal? ObservedDensity = null,
    decimal? TemperatureC = null);

/// <summary>
/// PETROL_FORM tank-dipping-chart import: the forecourt office's signed-off paper dipping chart,
/// keyed in once (or loaded from a file) and applied to a tank as its calibration.
/// <see cref="Warnings"/> flags anything that needs human checking before the chart is saved,
/// e.g. non-monotonic readings (a typo on one row). <see cref="SkippedLines"/> reports comment/blank lines
/// the inbound file may have contained — a keyed-in textarea never has them.
/// </summary>
public record DipChartImportDto(
    IReadOnlyList<TankDipChartEntryDto> Entries,
    int SkippedLines,
    IReadOnlyList<string> Warnings);
