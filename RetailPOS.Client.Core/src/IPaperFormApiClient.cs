/*
 * Manages paper form templates: seeds the defaults, lists them, fetches one by id, saves, and
 * switches a template active or inactive.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IPaperFormApiClient
{
    Task EnsureDefaultTemplatesAsync(CancellationToken ct = default);
    Task<List<PaperFormTemplateListItemDto>> GetTemplatesAsync(CancellationToken ct = default);
    Task<PaperFormTemplateResultDto?> GetTemplateByIdAsync(int id, CancellationToken ct = default);
    Task<PaperFormTemplateResultDto> SaveTemplateAsync(SavePaperFormTemplateDto dto, CancellationToken ct = default);
    Task SetTemplateActiveAsync(int id, bool isActive, CancellationToken ct = default);
    /// <summary>
    /// The only synchronous member here; it returns the field keys for a process type and takes no
    /// cancellation token.
    /// </summary>
    List<AvailableFieldKeyDto> GetAvailableFieldKeys(string processType);
}
