using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.DTOs;

// ============================================================
// POS CHECKOUT — Mixed payment & result DTOs
// ============================================================

/// <summary>
/// One payment leg within a checkout (e.g. partial Cash + partial Bank).
/// </summary>
public record PaymentPartDto(
    string     Mode,
    decimal    Amount,
    string?    Reference = null,
    int?       MoneyAccountId = null
);

/// <summary>
/// One invoice line of a completed POS checkout.
/// </summary>
public record SalesInvoiceLineResultDto(
    int      ProductId,
    string   ProductName,
    decimal  Qty,
    string   UnitAbbreviation,
    decimal  UnitPrice,
    decimal  DiscountPct,
    decimal  TaxPct,
    decimal  LineTotal,
    string?  BatchNo   = null,
    DateTime? ExpiryDate = null,
    int      SalesInvoiceLineId = 0
);
