/*
 * Reads and saves WhatsApp settings and sends documents or text messages. Each call is forwarded
 * unchanged to an in-process IWhatsAppService, and the service's tasks are returned directly.
 */
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectWhatsAppApiClient : IWhatsAppApiClient
{
    private readonly IWhatsAppService _service;

    public DirectWhatsAppApiClient(IWhatsAppService service)
    {
        _service = service;
    }

    public Task<WhatsAppSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => _service.GetSettingsAsync(ct);

    public Task SaveSettingsAsync(WhatsAppSettingsDto dto, CancellationToken ct = default)
        => _service.SaveSettingsAsync(dto, ct);

    /// <summary>
    /// The document byte array is handed over as the same instance, not copied. The returned string
    /// is whatever the service produces.
    /// </summary>
    public Task<string> SendDocumentAsync(string recipientPhoneNumber, byte[] documentBytes, string fileName, string caption, CancellationToken ct = default)
        => _service.SendDocumentAsync(recipientPhoneNumber, documentBytes, fileName, caption, ct);

    public Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default)
        => _service.SendTextMessageAsync(recipientPhoneNumber, message, ct);
}
