namespace RetailPOS.Application.Services;

/// <summary>
/// Sends documents (e.g. an invoice/statement PDF) to a customer's WhatsApp via a
/// configurable cloud-API provider (see docs/whatsapp-integration.md).
/// </summary>
public interface IWhatsAppService
{
    /// <summary>
    /// Reads the stored provider settings that the send methods use.
    /// </summary>
    Task<WhatsAppSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves the provider settings that the send methods use.
    /// </summary>
    Task SaveSettingsAsync(WhatsAppSettingsDto dto, CancellationToken ct = default);

    /// <summary>Sends and returns a human-readable success/failure message (e.g. forwards
    /// the provider's own error text back to the user rather than throwing on an expected
    /// business failure like an expired token or bad phone number).</summary>
    Task<string> SendDocumentAsync(string recipientPhoneNumber, byte[] documentBytes,
        string fileName, string? caption, CancellationToken ct = default);

    /// <summary>
    /// Sends a plain text message (no document attachment) to a customer's WhatsApp —
    /// e.g. a friendly version of an sales invoice. Policy control: the
    /// recipient's own country dialling code must be among the app-wide allowed set; a
    /// blocked code is rejected with an inline friendly message rather than attempted.
    /// </summary>
    Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default);
}
