/*
 * Declares outbound messaging: a general send built from a request object, plus invoice-receipt
 * and balance-reminder helpers that take the channel, phone number and message values directly.
 */
namespace RetailPOS.Application.Services;

public interface IMessagingService
{
    /// <summary>
    /// Generic entry point; every method here reports back through SendMessageResult.
    /// </summary>
    Task<SendMessageResult> SendAsync(SendMessageRequest request, CancellationToken ct = default);

    /// Open-standard printed-invoice receipt over SMS/WhatsApp.
    Task<SendMessageResult> SendInvoiceReceiptAsync(MessageChannel channel, string phoneNumber, string invoiceNo, decimal netTotal, DateTime invoiceDate, string businessName, CancellationToken ct = default);

    /// Credit-customer outstanding-balance reminder.
    Task<SendMessageResult> SendBalanceReminderAsync(MessageChannel channel, string phoneNumber, string customerName, decimal outstandingBalance, string businessName, CancellationToken ct = default);
}
