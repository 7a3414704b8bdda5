using System;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// Original purchase invoice line info for the return UI.
    /// الأصناف الأصلية في فاتورة الشراء لعرضها في شاشة الإرجاع.
    /// </summary>
    public record OriginalPurchaseInvoiceLineDto(
        int     PurchaseInvoiceLineId,
        int     ProductId,
        string  ProductName,
        string  UnitAbbreviation,
        decimal PurchasedQty,
        decimal AlreadyReturnedQty,
        decimal UnitCost,
        string? BatchNo       = null,
        DateTime? ExpiryDate  = null,
        decimal DiscountPct   = 0m,
        decimal TaxPct        = 0m,
        decimal RefundRate    = 0m);
}
