/*
 * Reads and updates numbering formats for each entity type and previews the next number. Each call
 * is forwarded, with its entity type string unchanged, to an in-process INumberingService.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectNumberingApiClient : INumberingApiClient
{
    private readonly INumberingService _service;
    public DirectNumberingApiClient(INumberingService service) { _service = service; }

    /// <summary>
    /// The service's List is returned as is, without a ToList copy.
    /// </summary>
    public Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default) => _service.GetAllFormatsAsync(ct);
    /// <summary>
    /// A null result from the service reaches the caller unchanged.
    /// </summary>
    public Task<NumberingFormatDto?> GetFormatAsync(string entityType, CancellationToken ct = default) => _service.GetFormatAsync(entityType, ct);
    public Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default) => _service.UpdateFormatAsync(entityType, dto, ct);
    public Task<string> PreviewNextNumberAsync(string entityType, CancellationToken ct = default) => _service.PreviewNextNumberAsync(entityType, ct);
}
