using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

// ============================================================
// Result DTOs
// ============================================================

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// A single line item on a purchase invoice, including the unit-aware fields:
/// which packaging unit was used, the batch number, expiry date, GTIN and
/// serial number.
///
/// All fields after LineTotal are optional — lines that don't capture
/// packaging/traceability info are still valid.
/// </summary>
public record PurchaseInvoiceLineResultDto(
    int      ProductId,
    string   ProductName,
    string   UnitAbbreviation,
    decimal  Qty,
    decimal  UnitCost,
    decimal  DiscountPct,
    decimal  TaxPct,
    decimal  LineTotal,
    int      UnitId       = 0,
    string?  BatchNo      = null,
    DateTime? ExpiryDate  = null,
    string?  Gtin         = null,
    string?  SerialNumber = null);
#endif

/// <summary>
/// Detail shape for a single purchase invoice.
///
/// PaymentParts surfaces the per-method payment breakdown, IsB2B carries the
/// invoice-level flag, and MoneyAccountId is the payment account.
/// All three are optional.
/// </summary>
public record PurchaseInvoiceResultDto(
    int                                 Id,
    string                              InvoiceNo,
    DateTime                            InvoiceDate,
    int                                 SupplierId,
    string                              SupplierName,
    decimal                             SubTotal,
    decimal                             TaxAmount,
    decimal                             OtherCharges,
    decimal                             TotalAmount,
    decimal                             PaidAmount,
    decimal                             DueAmount,
    string                              Status,
    IReadOnlyList<PurchaseInvoiceLineResultDto> Lines,
    string?                             VoidReason        = null,
    string?                             VoidedByUserName  = null,
    DateTime?                           VoidedAt          = null,
    string                              PaymentMode       = "Cash",
    int                                 WarehouseId       = 0,
    string?                             ReferenceNo       = null,
    string?                             Notes             = null,
    int?                                PurchaseOrderId   = null,
    IReadOnlyList<PaymentPartDto>?      PaymentParts      = null,
    bool?                               IsB2B             = null,
    int?                                MoneyAccountId    = null);
