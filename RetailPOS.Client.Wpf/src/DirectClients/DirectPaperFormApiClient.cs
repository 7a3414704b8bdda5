/*
 * Forwards paper-form template calls to the application service. Two list methods copy the
 * service's sequences into a new List to match the client interface. The rest return the service's
 * tasks directly.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>IPaperFormApiClient backed directly by the application's PaperFormService.</summary>
public class DirectPaperFormApiClient : IPaperFormApiClient
{
    /// <summary>
    /// Injected service that every method delegates to.
    /// </summary>
    private readonly RetailPOS.Application.Services.IPaperFormService _service;

    public DirectPaperFormApiClient(RetailPOS.Application.Services.IPaperFormService service)
    {
        _service = service;
    }

    public Task EnsureDefaultTemplatesAsync(CancellationToken ct = default)
        => _service.EnsureDefaultTemplatesAsync(ct);

    /// <summary>
    /// Awaits the service, then copies its result into a new List.
    /// </summary>
    public async Task<List<PaperFormTemplateListItemDto>> GetTemplatesAsync(CancellationToken ct = default)
        => (await _service.GetTemplatesAsync(ct)).ToList();

    /// <summary>
    /// Nullable result: null is passed on from the service unchanged.
    /// </summary>
    public Task<PaperFormTemplateResultDto?> GetTemplateByIdAsync(int id, CancellationToken ct = default)
        => _service.GetTemplateByIdAsync(id, ct);

    public Task<PaperFormTemplateResultDto> SaveTemplateAsync(SavePaperFormTemplateDto dto, CancellationToken ct = default)
        => _service.SaveTemplateAsync(dto, ct);

    /// <summary>
    /// Changes only the active flag of the template with this id.
    /// </summary>
    public Task SetTemplateActiveAsync(int id, bool isActive, CancellationToken ct = default)
        => _service.SetTemplateActiveAsync(id, isActive, ct);

    /// <summary>
    /// Runs synchronously, with no cancellation token. The processType string goes to the service
    /// and the result is copied into a new List.
    /// </summary>
    public List<AvailableFieldKeyDto> GetAvailableFieldKeys(string processType)
        => _service.GetAvailableFieldKeys(processType).ToList();
}
