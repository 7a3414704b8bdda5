/*
 * Carries SMS gateway settings: an on/off flag, gateway address and port, credentials and sender
 * label.
 */
namespace RetailPOS.Application.Services;

public record SmsSettingsDto(
    bool IsEnabled,
    string GatewayIpAddress,
    int GatewayPort,
    string Username,
    string Password,
    string SenderLabel);
