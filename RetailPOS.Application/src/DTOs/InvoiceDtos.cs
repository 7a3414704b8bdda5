namespace RetailPOS.Application.DTOs;

/// <summary>
/// Input for settling an existing restaurant order; DiscountAmount is a flat amount, and a null
/// CustomerId leaves the order without a named customer.
/// </summary>
public record SettleRestaurantOrderDto
(
    int RestaurantOrderId,
    string PaymentMode,
    decimal AmountPaid,
    decimal DiscountAmount,
    int? CustomerId
);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record SalesInvoiceLineInputDto
(
    int ProductId,
    int? ProductBatchId,
    decimal Qty,
    int UnitId,
    decimal UnitPrice,
    decimal DiscountPct,
    decimal TaxPct,
    bool SkipMinPriceCheck = false
);
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Optional flags default to normal behaviour; IsB2B stays null unless the caller sets it.
/// </summary>
public record CreateSalesInvoiceDto
(
    int CustomerId,
    int WarehouseId,
    int ShiftSessionId,
    int SalesPersonUserId,
    string PriceType,
    decimal DiscountAmount,
    string PaymentMode,
    decimal AmountPaid,
    string? Notes,
    IReadOnlyList<SalesInvoiceLineInputDto> Lines,
    bool HoldInsteadOfComplete = false,
    bool SkipCreditLimitCheck = false,
    bool SkipStockCheck = false,
    bool? IsB2B = null,
    bool SkipTaxFloorCheck = false,
    IReadOnlyList<PaymentPartDto>? PaymentParts = null,
    int? MoneyAccountId = null
);
#endif
