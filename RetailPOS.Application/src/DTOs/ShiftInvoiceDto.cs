/*
 * Read-only summary row for an invoice within a shift, including its tax lock and block reason.
 */
namespace RetailPOS.Application.DTOs
{
    public record ShiftInvoiceDto(
        int Id, string? InvoiceNo, DateTime InvoiceDate, string CustomerName,
        int ItemCount, decimal NetTotal, string PaymentMode, string Status,
        string? TaxLock, string? BlockReason)
    {
        /// <summary>
        /// True only when BlockReason is null; any non-null reason, even an empty string, blocks
        /// changes.
        /// </summary>
        public bool CanModify => BlockReason is null;
    }
}
