namespace RetailPOS.Application.Services;

/// <summary>
/// Sends a customer's invoice / statement / quotation PDF over SMS — the second
/// <see cref="MessageChannel"/> alongside WhatsApp. There's no bulk/marketing send (out of
/// scope); every call here is one staff member sending one document to
/// one chosen customer's phone number, always with explicit confirmation in the UI first.
/// </summary>
public interface ISmsService
{
    /// <summary>
    /// Reads the stored provider settings that SendTextMessageAsync and TestConnectionAsync use.
    /// </summary>
    Task<SmsSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves the provider settings; run TestConnectionAsync afterwards to check them without using
    /// up a send.
    /// </summary>
    Task SaveSettingsAsync(SmsSettingsDto dto, CancellationToken ct = default);

    /// <summary>Sends and returns a human-readable success/failure message (e.g. forwards
    /// the provider's own error text back to the user rather than throwing on an expected
    /// business failure like a bad account or an unreachable network).</summary>
    Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default);

    /// <summary>
    /// Hits the provider's balance/account endpoint with the current settings — the single
    /// cheapest call guaranteed to authenticate or be refused — and returns a friendly
    /// success/failure message. Never consumes a send quota.
    /// </summary>
    Task<string> TestConnectionAsync(CancellationToken ct = default);
}
