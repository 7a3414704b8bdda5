/*
 * Manages paper-form templates: seeding defaults, listing, loading, saving and activating them. It
 * also lists the available field keys for each process type. Every call is forwarded to an
 * in-process IPaperFormService.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectPaperFormApiClient : IPaperFormApiClient
{
    private readonly IPaperFormService _service;
    public DirectPaperFormApiClient(IPaperFormService service) { _service = service; }

    public Task EnsureDefaultTemplatesAsync(CancellationToken ct = default) => _service.EnsureDefaultTemplatesAsync(ct);
    public async Task<List<PaperFormTemplateListItemDto>> GetTemplatesAsync(CancellationToken ct = default) => (await _service.GetTemplatesAsync(ct)).ToList();
    /// <summary>
    /// A null template result passes through unchanged.
    /// </summary>
    public Task<PaperFormTemplateResultDto?> GetTemplateByIdAsync(int id, CancellationToken ct = default) => _service.GetTemplateByIdAsync(id, ct);
    public Task<PaperFormTemplateResultDto> SaveTemplateAsync(SavePaperFormTemplateDto dto, CancellationToken ct = default) => _service.SaveTemplateAsync(dto, ct);
    public Task SetTemplateActiveAsync(int id, bool isActive, CancellationToken ct = default) => _service.SetTemplateActiveAsync(id, isActive, ct);
    /// <summary>
    /// The only synchronous member. The service's field-key sequence is copied into a List at once,
    /// with no task or cancellation token.
    /// </summary>
    public List<AvailableFieldKeyDto> GetAvailableFieldKeys(string processType) => _service.GetAvailableFieldKeys(processType).ToList();
}
