/*
 * WhatsApp client calls: load and save settings, send a text, or send a document as raw bytes with
 * a file name and caption to one phone number. Both sends return a string.
 */
using RetailPOS.Application.Services;

namespace RetailPOS.Client.Core.ApiClient;

public interface IWhatsAppApiClient
{
    Task<WhatsAppSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(WhatsAppSettingsDto dto, CancellationToken ct = default);
    Task<string> SendDocumentAsync(string recipientPhoneNumber, byte[] documentBytes, string fileName, string caption, CancellationToken ct = default);
    Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default);
}
