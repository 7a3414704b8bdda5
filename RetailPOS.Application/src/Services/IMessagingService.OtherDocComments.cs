using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Customer messaging gateway. Routes a message to the requested channel.
/// </summary>
public interface IMessagingService
{
    /// <summary>
    /// Sends a message via the specified channel.
    /// </summary>
    Task<SendMessageResult> SendAsync(SendMessageRequest request, CancellationToken ct = default);

    /// <summary>
    /// Convenience: builds and sends an invoice receipt notification.
    /// </summary>
    Task<SendMessageResult> SendInvoiceReceiptAsync(
        MessageChannel channel,
        string phoneNumber,
        string invoiceNo,
        decimal netTotal,
        DateTime invoiceDate,
        string businessName,
        CancellationToken ct = default);

    /// <summary>
    /// Convenience: builds and sends a balance reminder.
    /// </summary>
    Task<SendMessageResult> SendBalanceReminderAsync(
        MessageChannel channel,
        string phoneNumber,
        string customerName,
        decimal outstandingBalance,
        string businessName,
        CancellationToken ct = default);
}
