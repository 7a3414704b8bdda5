/*
 * Reads, updates and previews numbering formats keyed by an entity-type string; updates send a
 * separate DTO from the one reads return.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface INumberingApiClient
{
    Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default);
    Task<NumberingFormatDto?> GetFormatAsync(string entityType, CancellationToken ct = default);
    Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default);
    /// <summary>
    /// The preview is a nullable string, so callers must handle an empty result.
    /// </summary>
    Task<string?> PreviewNextNumberAsync(string entityType, CancellationToken ct = default);
}
