/*
 * Request and outcome of sending a message on a channel, optionally with media.
 */
namespace RetailPOS.Application.Services;

public record SendMessageRequest(
    MessageChannel Channel,
    string PhoneNumber,
    string Message,
    string? MediaUrl = null
);

public record SendMessageResult(bool Success, string? ProviderMessageId, string? ErrorMessage);
