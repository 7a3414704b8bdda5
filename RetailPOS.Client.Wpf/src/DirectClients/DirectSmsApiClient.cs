using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ISmsApiClient"/> used by the standalone
/// desktop build. Calls <see cref="ISmsService"/> directly instead of using HTTP.
/// </summary>
public class DirectSmsApiClient : ISmsApiClient
{
    private readonly ISmsService _service;

    public DirectSmsApiClient(ISmsService service)
    {
        _service = service;
    }

    /// <summary>
    /// Settings are read and saved through the same service that sends, so a test or send reflects
    /// the last saved settings.
    /// </summary>
    public Task<SmsSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => _service.GetSettingsAsync(ct);

    public Task SaveSettingsAsync(SmsSettingsDto dto, CancellationToken ct = default)
        => _service.SaveSettingsAsync(dto, ct);

    /// <summary>
    /// The string that comes back is passed through unchanged, and this adapter does not interpret
    /// it.
    /// </summary>
    public Task<string> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default)
        => _service.SendTextMessageAsync(recipientPhoneNumber, message, ct);

    public Task<string> TestConnectionAsync(CancellationToken ct = default)
        => _service.TestConnectionAsync(ct);
}
