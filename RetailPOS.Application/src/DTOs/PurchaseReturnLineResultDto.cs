namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// A confirmed line in a created purchase return.
    /// سطر الإرجاع بعد الحفظ.
    /// </summary>
    public record PurchaseReturnLineResultDto(
        string  ProductName,
        decimal ReturnQty,
        decimal Rate,
        decimal Amount,
        string? BatchNo   = null,
        string? Reason    = null);
}
