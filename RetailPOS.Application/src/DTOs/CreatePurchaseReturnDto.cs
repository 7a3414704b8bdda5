using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// Full payload for creating a purchase return.
    /// البيانات الكاملة لإنشاء فاتورة إرجاع شراء.
    /// </summary>
    public record CreatePurchaseReturnDto(
        int                                 PurchaseInvoiceId,
        string                              ReturnReason,
        string                              RefundMode,
        string?                             Remarks,
        IReadOnlyList<PurchaseReturnLineInputDto> Lines,
        int?                                MoneyAccountId = null);
}
