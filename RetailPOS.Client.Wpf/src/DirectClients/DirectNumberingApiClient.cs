/*
 * Forwards numbering-format calls straight to the application service without mapping. Every
 * method except GetAllFormatsAsync is keyed by an entityType string that the service interprets.
 * Exceptions and cancellation pass through unchanged.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>INumberingApiClient backed directly by the application's NumberingService.</summary>
public class DirectNumberingApiClient : INumberingApiClient
{
    /// <summary>
    /// Injected service that every method delegates to.
    /// </summary>
    private readonly RetailPOS.Application.Services.INumberingService _service;

    public DirectNumberingApiClient(RetailPOS.Application.Services.INumberingService service)
    {
        _service = service;
    }

    public Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default)
        => _service.GetAllFormatsAsync(ct);

    /// <summary>
    /// entityType is forwarded untouched; lookup and any unknown-type handling happen in the
    /// service.
    /// </summary>
    public Task<NumberingFormatDto> GetFormatAsync(string entityType, CancellationToken ct = default)
        => _service.GetFormatAsync(entityType, ct);

    public Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default)
        => _service.UpdateFormatAsync(entityType, dto, ct);

    /// <summary>
    /// Returns the service's string as is; whether previewing affects later numbering is decided by
    /// the service.
    /// </summary>
    public Task<string> PreviewNextNumberAsync(string entityType, CancellationToken ct = default)
        => _service.PreviewNextNumberAsync(entityType, ct);
}
