/*
 * Records carry a sales return request against an invoice, its per-line result, and an invoice
 * summary that derives return status from sold and returned quantities.
 */
namespace RetailPOS.Application.DTOs;

public record CreateSalesReturnDto(
    int OriginalSalesInvoiceId,
    string RefundMode,
    string? Notes,
    IReadOnlyList<SalesReturnLineInputDto> Lines,
    int? MoneyAccountId = null);

public record SalesReturnLineResultDto(string ProductName, decimal ReturnQty, decimal Amount, string? Reason);

public record SalesReturnResultDto(
    int Id,
    string ReturnNo,
    DateTime ReturnDate,
    string? CustomerName,
    decimal RefundAmount,
    string RefundMode,
    IReadOnlyList<SalesReturnLineResultDto> Lines);

public record ReturnableInvoiceDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    string? CustomerName,
    string? CustomerPhone,
    decimal NetTotal,
    string PaymentMode,
    int LineCount,
    string ItemsPreview,
    decimal SoldQty,
    decimal ReturnedQty,
    decimal ReturnedAmount)
{
    /// <summary>
    /// SoldQty must be above zero, so an invoice with nothing sold is never fully returned; sold 5,
    /// returned 5 gives true.
    /// </summary>
    public bool IsFullyReturned => SoldQty > 0 && ReturnedQty >= SoldQty;
    /// <summary>
    /// Empty when nothing was returned; sold 5, returned 2 gives "Partly returned".
    /// </summary>
    public string ReturnStatus => ReturnedQty <= 0 ? "" : (IsFullyReturned ? "Fully returned" : "Partly returned");
}
