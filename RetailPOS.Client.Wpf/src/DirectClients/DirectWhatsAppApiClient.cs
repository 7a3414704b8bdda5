/*
 * Forwards WhatsApp settings and send calls to the application service without mapping. Both send
 * methods return the service's string result directly. Exceptions and cancellation reach the
 * caller unchanged.
 */
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>IWhatsAppApiClient backed directly by the application's WhatsAppService.</summary>
public class DirectWhatsAppApiClient : IWhatsAppApiClient
{
    /// <summary>
    /// Injected service that every method delegates to.
    /// </summary>
    private readonly RetailPOS.Application.Services.IWhatsAppService _service;

    public DirectWhatsAppApiClient(RetailPOS.Application.Services.IWhatsAppService service)
    {
        _service = service;
    }

    /// <summary>
    /// Settings are read and saved as a whole DTO, with no merging here.
    /// </summary>
    public Task<WhatsAppSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => _service.GetSettingsAsync(ct);

    public Task SaveSettingsAsync(WhatsAppSettingsDto dto, CancellationToken ct = default)
        => _service.SaveSettingsAsync(dto, ct);

    /// <summary>
    /// Document bytes, file name and the optional caption go through unchanged; the phone number is
    /// not checked or formatted here.
    /// </summary>
    public Task<string> SendDocumentAsync(string recipientPhoneNumber, byte[] documentBytes, string fileName, string? caption, CancellationToken ct = default)
        => _service.SendDocumentAsync(recipientPhoneNumber, documentBytes, fileName, caption, ct);

    /// <summary>
    /// The message text is sent as given, and the returned string is passed straight back.
    /// </summary>
    public Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default)
        => _service.SendTextMessageAsync(recipientPhoneNumber, message, ct);
}
