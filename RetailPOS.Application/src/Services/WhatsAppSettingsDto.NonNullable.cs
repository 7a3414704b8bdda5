/*
 * Carries WhatsApp settings: an on/off flag, phone number id, access token and display phone
 * number.
 */
namespace RetailPOS.Application.Services;

public record WhatsAppSettingsDto(
    bool IsEnabled,
    string PhoneNumberId,
    string AccessToken,
    string BusinessDisplayPhone);
