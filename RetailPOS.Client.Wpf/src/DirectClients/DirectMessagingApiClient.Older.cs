/*
 * Sends invoice receipts and balance reminders over a chosen channel through an in-process
 * IMessagingService, then turns each service result into a SendMessageResultDto for the client.
 */
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IMessagingApiClient"/>. Forwards to the
/// shared <see cref="IMessagingService"/> and maps its results to transfer objects.
/// </summary>
public class DirectMessagingApiClient : IMessagingApiClient
{
    private readonly IMessagingService _service;

    public DirectMessagingApiClient(IMessagingService service)
    {
        _service = service;
    }

    public async Task<SendMessageResultDto> SendInvoiceReceiptAsync(
        MessageChannel channel, string phoneNumber, string invoiceNo,
        decimal netTotal, DateTime invoiceDate, string businessName,
        CancellationToken ct = default)
    {
        // All arguments, including the channel, are forwarded unchanged; this wrapper does not
        // validate the phone number or the amounts.
        var r = await _service.SendInvoiceReceiptAsync(channel, phoneNumber, invoiceNo,
            netTotal, invoiceDate, businessName, ct);
        // Only Success, ProviderMessageId and ErrorMessage are read from the service result, and
        // they are passed positionally to the DTO constructor.
        return new SendMessageResultDto(r.Success, r.ProviderMessageId, r.ErrorMessage);
    }

    public async Task<SendMessageResultDto> SendBalanceReminderAsync(
        MessageChannel channel, string phoneNumber, string customerName,
        decimal outstandingBalance, string businessName,
        CancellationToken ct = default)
    {
        var r = await _service.SendBalanceReminderAsync(channel, phoneNumber, customerName,
            outstandingBalance, businessName, ct);
        return new SendMessageResultDto(r.Success, r.ProviderMessageId, r.ErrorMessage);
    }
}
