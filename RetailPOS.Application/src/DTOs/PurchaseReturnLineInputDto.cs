namespace RetailPOS.Application.DTOs
{
    // ============================================================
    // Purchase Return DTOs
    // ============================================================

    /// <summary>
    /// A single line to be returned in a purchase return.
    /// سطر صنف في فاتورة الإرجاع.
    /// </summary>
    public record PurchaseReturnLineInputDto(
        int     PurchaseInvoiceLineId,
        decimal ReturnQty,
        decimal Rate,
        string? Reason = null);
}
