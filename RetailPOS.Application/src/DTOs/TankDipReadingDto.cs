namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public partial record TankReceiptDto(
    int Id, string TankName, string SupplierName, DateTime ReceiptDate,
    decimal DipBeforeLiters, decimal DipAfterLiters,
    decimal SupplierStatedQuantityLiters, decimal VarianceLiters,
    string PurchaseInvoiceNo, decimal TotalCost,
    TankDecantingCheckDto? Decanting = null,
    int? ShortClaimPurchaseReturnId = null);
#endif

// Manual dip entry.
public record CreateTankDipReadingDto(
    int TankId,
    DateTime DipDate,
    decimal DipValueLiters,
    decimal? WaterLevelMm,
    int RecordedByUserId,
    string? Notes,
    decimal? DipReadingMm = null);

/// <summary>
/// Dip reading as returned, with the system quantity beside the dip. DipReadingMm and Warnings
/// default to null when omitted, so readers must treat a null Warnings as no warnings, not an empty
/// list.
/// </summary>
public record TankDipReadingDto(
    int Id, string TankName, DateTime DipDate,
    decimal DipValueLiters, decimal? WaterLevelMm,
    decimal SystemQtyLiters, decimal VarianceLiters,
    string? Notes, decimal? DipReadingMm = null,
    IReadOnlyList<string>? Warnings = null);
