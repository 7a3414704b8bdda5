/*
 * Define immutable records for purchase invoices: one carries the input for creating an invoice
 * with its lines and payment details, the other describes one invoice line as a result.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Trailing parameters have defaults (null, or Cash for PaymentMode), so callers may omit them.
/// </summary>
public record CreatePurchaseInvoiceDto(
    int SupplierId,
    int WarehouseId,
    string? ReferenceNo,
    decimal OtherCharges,
    decimal PaidAmount,
    string? Notes,
    int? PurchaseOrderId,
    IReadOnlyList<PurchaseInvoiceLineInputDto> Lines,
    DateTime? InvoiceDate = null,
    int? TerminalId = null,
    RetailPOS.Domain.Enums.PaymentMode PaymentMode = RetailPOS.Domain.Enums.PaymentMode.Cash,
    IReadOnlyList<PaymentPartDto>? PaymentParts = null,
     bool? IsB2B = null,
     int? MoneyAccountId = null);

/// <summary>
/// UnitId and BonusQty default to zero and DiscountPct2 to zero when not given.
/// </summary>
public record PurchaseInvoiceLineResultDto(
    int ProductId,
    string ProductName,
    string UnitAbbreviation,
    decimal Qty,
    decimal UnitCost,
    decimal DiscountPct,
    decimal TaxPct,
    decimal LineTotal,
    int UnitId = 0,
    string? BatchNo = null,
    DateTime? ExpiryDate = null,
    string? Gtin = null,
    string? SerialNumber = null,
    decimal BonusQty = 0,
    decimal DiscountPct2 = 0,
    decimal? MaxRetailPrice = null);
