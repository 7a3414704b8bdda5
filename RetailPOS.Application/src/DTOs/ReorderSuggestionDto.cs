namespace RetailPOS.Application.DTOs;

/// <summary>
/// One row of the suggested-reorder shortlist.
/// </summary>
public record ReorderSuggestionDto(
    int ProductId,
    string ProductName,
    string? Manufacturer,
    int? SupplierId,
    string? SupplierName,
    decimal Stock,
    decimal SoldInPeriod,
    decimal AvgDailySales,
    decimal OnOrder,
    decimal Shortage,
    decimal SuggestedBaseQty,
    int PurchaseUnitId,
    string? PurchaseUnit,
    decimal PurchaseUnitRate,
    decimal SuggestedPurchaseQty,
    decimal LastCost,
    int ShortageBookRequests
);
