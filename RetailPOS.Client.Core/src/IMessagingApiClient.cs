using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Outgoing customer messages; each send is audited, and the result may carry a redirect command
/// the caller must act on.
/// </summary>
public interface IMessagingApiClient
{
    /// <summary>Send the invoice receipt via Email or WhatsApp and audit it.
    /// Ad hoc windows call this directly; a <c>lcs:</c> command from a multi-channel
    /// window comes back in <see cref="SendMessageResultDto.RedirectCommand"/> for the
    /// caller to act on (e.g. send bank details by email).</summary>
    Task<SendMessageResultDto> SendInvoiceReceiptAsync(
        MessageChannel channel,
        string phoneNumber,
        string invoiceNo,
        decimal netTotal,
        DateTime invoiceDate,
        string businessName,
        CancellationToken ct = default);

    /// <summary>Send a friendly payment reminder to a credit customer and audit it
    /// (<see cref="RetailPOS.Domain.Enums.OutgoingMessageCategory.OutstandingReminder"/> — the
    /// Notification Manager, Phase B).</summary>
    Task<SendMessageResultDto> SendBalanceReminderAsync(
        MessageChannel channel,
        string phoneNumber,
        string customerName,
        decimal outstandingBalance,
        string businessName,
        CancellationToken ct = default);
}
