using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// A line as it arrives from the POS client.
/// </summary>
public record SalesInvoiceLineInputDto(
    int ProductId,
    int? ProductBatchId,
    decimal Qty,                 // in ProductUnit terms
    int UnitId,
    decimal UnitPrice,
    decimal DiscountPct,
    decimal TaxPct,
    bool SkipMinPriceCheck = false,
    decimal BonusQty = 0,            // bonus units per qty threshold; not charged
    int? BonusUnitId = null,
    int? SalesSchemeId = null,       // the independent scheme the bonus came from, if any
    // Tare (container weight) in kg, per line. Optional/0 for most goods.
    decimal TareQty = 0);

/// <summary>
/// The whole invoice as posted from the till. Every Skip flag defaults to false, so each check runs
/// unless the cashier overrides it. New members with defaults must go after Lines, since C# allows
/// defaults only at the end. Record equality compares Lines and PaymentParts by reference, not
/// content.
/// </summary>
public record CreateSalesInvoiceDto(
    int CustomerId,
    int WarehouseId,
    int ShiftSessionId,
    int SalesPersonUserId,
    string PriceType,
    decimal DiscountAmount,
    string PaymentMode,          // Cash | Credit
    decimal AmountPaid,
    string? Notes,
    IReadOnlyList<SalesInvoiceLineInputDto> Lines,
    bool HoldInsteadOfComplete = false,
    bool SkipCreditLimitCheck = false,
    bool SkipStockCheck = false,
    bool? IsB2B = null,   // explicit B2B/B2C declaration from the cashier's picker
    bool SkipTaxFloorCheck = false,
    IReadOnlyList<PaymentPartDto>? PaymentParts = null, // split tender
    int? MoneyAccountId = null, // the non-cash bank/card account for a single-method (non-split) sale
    PharmacySaleInfoDto? Pharmacy = null, // the Pharmacy Details popup's payload
    DateTime? NumberAsOf = null, // the originating date of a replayed queued sale; null = now
    string? CustomerNameOnBill = null, // the customer name to print on the bill
    bool ForceStockCheck = false // compare stock quantities even when the retail stock check is off
);
