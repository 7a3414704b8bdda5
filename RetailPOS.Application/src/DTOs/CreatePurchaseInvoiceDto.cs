using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// One goods line of a purchase invoice. Batch, expiry, barcode and serial are optional and default
/// to null, so callers that skip tracking can omit them. DiscountPct and TaxPct are percentages,
/// not amounts.
/// </summary>
public record PurchaseInvoiceLineInputDto(
    int     ProductId,
    int     UnitId,
    decimal Qty,
    decimal UnitCost,
    decimal DiscountPct,
    decimal TaxPct,
    string? BatchNo            = null,
    DateTime? ExpiryDate       = null,
    string? Gtin               = null,   // GS1 barcode — for cosmetics tracking
    string? SerialNumber       = null    // SGTIN serial — for 100% serialized products
);

/// <summary>
/// Input for recording a supplier's purchase invoice. Optional members sit at the end with defaults
/// so existing positional callers keep compiling; new optional members must also be appended after
/// MoneyAccountId.
/// </summary>
public record CreatePurchaseInvoiceDto(
    int                              SupplierId,
    int                              WarehouseId,
    string                           ReferenceNo,
    decimal                          OtherCharges,
    decimal                          PaidAmount,
    string                           Notes,
    int?                             PurchaseOrderId,
    IReadOnlyList<PurchaseInvoiceLineInputDto> Lines,
    DateTime?                        InvoiceDate       = null,
    int?                             TerminalId        = null,
    // Legacy single-mode payment — used when PaymentParts is null/empty
    PaymentMode                      PaymentMode       = PaymentMode.Cash,
    // Split-payment support — null or empty falls back to single-mode PaidAmount payment
    IReadOnlyList<PaymentPartDto>?   PaymentParts      = null,
    // F-62: B2B flag — when true and Saudi invoice type requested, auto-promotes to Standard schema
    bool?                            IsB2B             = null,
    /// <summary>
    /// Optional MoneyAccount override. When set, the payment journal hits
    /// this account (Cash, Bank, or Card — all are BasicAccountType.Asset
    /// per the validator). Falls back to Terminal.DefaultAccountId,
    /// then to the system Cash MoneyAccount.
    /// </summary>
    int?                             MoneyAccountId    = null
);
