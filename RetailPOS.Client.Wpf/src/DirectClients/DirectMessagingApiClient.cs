/*
 * Connects the client messaging interface to the application messaging service in the same
 * process, with no network hop. Each send method converts the client MessageChannel to the
 * service's MessageChannel by its numeric value and awaits the service. It then copies the
 * result's success flag, provider message id and error text into a SendMessageResultDto.
 */
using RetailPOS.Client.Core.ApiClient;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// IMessagingApiClient backed directly by the application's MessagingService.
/// </summary>
public class DirectMessagingApiClient : IMessagingApiClient
{
    /// <summary>
    /// Service injected through the constructor; both send methods delegate to it.
    /// </summary>
    private readonly RetailPOS.Application.Services.IMessagingService _service;

    public DirectMessagingApiClient(RetailPOS.Application.Services.IMessagingService service)
    {
        _service = service;
    }

    public async Task<SendMessageResultDto> SendInvoiceReceiptAsync(
        MessageChannel channel,
        string phoneNumber,
        string invoiceNo,
        decimal netTotal,
        DateTime invoiceDate,
        string businessName,
        CancellationToken ct = default)
    {
        // The enum cast maps by underlying value, not by name, so both MessageChannel enums must
        // keep the same numbers for the same channels. A value with no match in the service enum
        // is passed on as an undefined member.
        var result = await _service.SendInvoiceReceiptAsync(
            (RetailPOS.Application.Services.MessageChannel)channel, phoneNumber, invoiceNo, netTotal, invoiceDate, businessName, ct);

        // Only these three result fields reach the client.
        return new SendMessageResultDto(result.Success, result.ProviderMessageId, result.ErrorMessage);
    }

    public async Task<SendMessageResultDto> SendBalanceReminderAsync(
        MessageChannel channel,
        string phoneNumber,
        string customerName,
        decimal outstandingBalance,
        string businessName,
        CancellationToken ct = default)
    {
        // Uses the same channel cast as the receipt path, so the same matching-values rule
        // applies.
        var result = await _service.SendBalanceReminderAsync(
            (RetailPOS.Application.Services.MessageChannel)channel, phoneNumber, customerName, outstandingBalance, businessName, ct);

        return new SendMessageResultDto(result.Success, result.ProviderMessageId, result.ErrorMessage);
    }
}
