/*
 * Sends invoice receipts and balance reminders by posting each call's arguments as a JSON object
 * to a fixed relative path on the server. Both methods follow the same steps: post, throw on a
 * non-success status, then read a SendMessageResultDto from the response body.
 */
using System.Net.Http.Json;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Core.ApiClient;

public record SendMessageResultDto(bool Success, string? ProviderMessageId, string? ErrorMessage);

/// <summary>
/// API client for sending invoice receipts and balance reminders.
/// </summary>
public class MessagingApiClient : IMessagingApiClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// The request paths are relative, so the injected HttpClient must have a BaseAddress set or
    /// each send throws before any request is made.
    /// </summary>
    public MessagingApiClient(HttpClient http) => _http = http;

    public async Task<SendMessageResultDto> SendInvoiceReceiptAsync(
        MessageChannel channel,
        string phoneNumber,
        string invoiceNo,
        decimal netTotal,
        DateTime invoiceDate,
        string? businessName,
        CancellationToken ct = default)
    {
        var body = new { channel, phoneNumber, invoiceNo, netTotal, invoiceDate, businessName };
        var response = await _http.PostAsJsonAsync("/api/messaging/send-invoice-receipt", body, ct);
        // A non-2xx status surfaces as an HttpRequestException, so callers see server failures as
        // exceptions rather than as a result with Success false.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<SendMessageResultDto>(ct);
        // A body of JSON null deserializes to null and becomes a failed result here, so callers
        // never receive null.
        return result ?? new SendMessageResultDto(false, null, "No response from server.");
    }

    public async Task<SendMessageResultDto> SendBalanceReminderAsync(
        MessageChannel channel,
        string phoneNumber,
        string customerName,
        decimal outstandingBalance,
        string? businessName,
        CancellationToken ct = default)
    {
        var body = new { channel, phoneNumber, customerName, outstandingBalance, businessName };
        var response = await _http.PostAsJsonAsync("/api/messaging/send-balance-reminder", body, ct);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<SendMessageResultDto>(ct);
        return result ?? new SendMessageResultDto(false, null, "No response from server.");
    }
}
