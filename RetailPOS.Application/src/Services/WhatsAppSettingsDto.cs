namespace RetailPOS.Application.Services;

/// <summary>
/// WhatsApp (Meta Cloud API) gateway configuration as stored in settings.
/// </summary>
public record WhatsAppSettingsDto(
    bool IsEnabled,
    string? PhoneNumberId,
    string? AccessToken,
    string? BusinessDisplayPhone);
