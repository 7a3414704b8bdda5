namespace RetailPOS.Domain.Enums;

/// <summary>
/// Increase is 0, the default for an unset adjustment type.
/// </summary>
public enum StockAdjustmentType
{
    Increase = 0,
    Decrease = 1
}

/// <summary>
/// InProgress is 0, so an unset count reads as still in progress.
/// </summary>
public enum StockCountStatus
{
    InProgress = 0,
    Review = 1,
    Approved = 2,
    Completed = 3
}

/// <summary>
/// Kinds run 0 to 17 without gaps, and new kinds go after PackBreak.
/// </summary>
public enum StockReferenceType
{
    SaleInvoice = 0,
    SaleReturn = 1,
    PurchaseInvoice = 2,
    PurchaseReturn = 3,
    StockAdjustment = 4,
    StockTransferOut = 5,
    StockTransferIn = 6,
    StockCountVariance = 7,
    OpeningStock = 8,
    TankReceipt = 9,
    NozzleTestLoss = 10,
    /// <summary>Reversal legs of a voided sale/purchase -- paired with ReferenceId pointing
    /// at the ORIGINAL SaleInvoice/PurchaseInvoice (never the Void row itself; the audit link
    /// from the Void row back to its reversal legs is a thin Entities\InvoiceVoid.cs column,
    /// not a per-leg ReferenceId flip, which would break ReportsRepository.cs:382's
    /// voided-leg exclusion join).</summary>
    SaleVoid = 11,
    /// <summary>
    /// Same rule as SaleVoid: ReferenceId points at the original PurchaseInvoice, not the Void row.
    /// </summary>
    PurchaseVoid = 12,
    ProductionConsumption = 13,
    ProductionOutput = 14,
    /// <summary>Physical-stock delta from a tank dip reading —
    /// distinct from TankShortage, which is computed fuel-vs-shop-margin loss and already has its
    /// own ledger method. Not a TankShortageHistory.SkipReason value (that enum is about TREE-2
    /// purchase-fill eligibility, a different concern) — matches the existing plain string
    /// SourceTripNumber/Remarks free-text column contract, read by RetailPOS-Android
    /// TransactionDetailScreen.kt + TransactionsViewModel.kt.</summary>
    DipVariance = 15,
    /// <summary>Fuel consumed on-site by pumps (pump test / own diesel pump) — a TankIssuance
    /// sale priced at zero, posted straight Inventory → Cost of Fuel Own Use with no
    /// receivable and no cash receipt (taxable-but-unbilled fuel, so VAT output still applies;
    /// own diesel pump is reconciled separately and never enters the EOD fuel/cash deposit).</summary>
    FuelOwnUse = 16,
    /// <summary>Per-unit outflow from a quantity-tracked <c>PackSerial</c> — one row per
    /// PackSerial.BreakPack event, paired with ReferenceId pointing at PackSerial.Id. Unlike every
    /// other ReferenceType this one is NOT an invoice/adjustment — it exists so
    /// ProductPricingService.GetAvailableStockByUnitIdAsync can subtract unit-converted pack breaks
    /// off the ORIGINAL opening-stock inflow instead of double-counting.</summary>
    PackBreak = 17,
    ProductionOrder = ProductionConsumption,
    ProductionOrderOutput = ProductionOutput,
    // Other names the sales, purchase, stock and product services use for the kinds above.
    PurchaseInvoiceVoid = PurchaseVoid,
    SalesInvoiceVoid = SaleVoid,
    OpeningBalance = OpeningStock,
    StockCount = StockCountVariance,
    Adjustment = StockAdjustment,
    SalesInvoice = SaleInvoice,
    TankDipVariance = DipVariance,
}

/// <summary>
/// There is no draft member, and zero, the default, is InTransit.
/// </summary>
public enum StockTransferStatus
{
    InTransit = 0,
    Completed = 1,
    Cancelled = 2
}
