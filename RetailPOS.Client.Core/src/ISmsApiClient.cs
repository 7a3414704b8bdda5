/*
 * SMS client calls: load and save the SMS settings, send a text to one phone number, and test the
 * connection. Both the send and the test return a string.
 */
using RetailPOS.Application.Services;

namespace RetailPOS.Client.Core.ApiClient;

public interface ISmsApiClient
{
    Task<SmsSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(SmsSettingsDto dto, CancellationToken ct = default);
    Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default);
    Task<string> TestConnectionAsync(CancellationToken ct = default);
}
