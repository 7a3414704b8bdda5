/*
 * Gives the report designer in-process access to the report studio service, with every member
 * forwarding its arguments unchanged and returning the service's result. Source and template
 * reads, expression checks and all PDF and Excel rendering are synchronous and run on the calling
 * thread. Running reports, reading distinct values and the design store (list, load, save, delete,
 * favourite, history and restore) are asynchronous. The class keeps no state, so each render
 * method needs a result the caller already holds, such as the StudioResultDto returned by
 * RunAsync.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IReportStudioApiClient"/> for the
/// standalone desktop build. Calls <see cref="IReportStudioService"/> directly
/// instead of making an HTTP request — reports keep working with no web server
/// and no network round-trip.
/// </summary>
public class DirectReportStudioApiClient : IReportStudioApiClient
{
    private readonly IReportStudioService _service;

    public DirectReportStudioApiClient(IReportStudioService service)
    {
        _service = service;
    }

    public IReadOnlyList<StudioSourceDto> GetSources() => _service.GetSources();

    public IReadOnlyList<StudioTemplateDto> GetTemplates() => _service.GetTemplates();

    public Task<StudioResultDto> RunAsync(StudioReportDefinition definition, StudioRunContextDto context,
        CancellationToken ct = default) => _service.RunAsync(definition, context, ct);

    /// <summary>
    /// Runs synchronously: the source id, expression and calculations go to the service as given,
    /// and its nullable string answer is returned without interpretation.
    /// </summary>
    public string? CheckExpression(string sourceId, string expression,
        IReadOnlyList<StudioCalculation> calculations) => _service.CheckExpression(sourceId, expression, calculations);

    public Task<IReadOnlyList<string>> GetDistinctValuesAsync(StudioReportDefinition definition, string field,
        StudioRunContextDto context, CancellationToken ct = default)
        => _service.GetDistinctValuesAsync(definition, field, context, ct);

    public Task<IReadOnlyList<StudioDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default)
        => _service.ListDesignsAsync(ct);

    public Task<StudioDesignDto> GetDesignAsync(int id, CancellationToken ct = default)
        => _service.GetDesignAsync(id, ct);

    /// <summary>
    /// id may be null and reaches the service unchanged, together with name, folder and definition;
    /// the service's int result is returned as is.
    /// </summary>
    public Task<int> SaveDesignAsync(int? id, string name, string folder,
        StudioReportDefinition definition, CancellationToken ct = default)
        => _service.SaveDesignAsync(id, name, folder, definition, ct);

    public Task DeleteDesignAsync(int id, CancellationToken ct = default)
        => _service.DeleteDesignAsync(id, ct);

    public Task SetFavoriteAsync(int id, bool favorite, CancellationToken ct = default)
        => _service.SetFavoriteAsync(id, favorite, ct);

    public Task<IReadOnlyList<StudioDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
        => _service.GetHistoryAsync(id, ct);

    public Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
        => _service.RestoreVersionAsync(id, version, ct);

    public byte[] RenderPdf(StudioResultDto result, StudioPage page, StudioPrintRequestDto request)
        => _service.RenderPdf(result, page, request);

    /// <summary>
    /// The newPagePerSection flag is forwarded untouched, so this client makes no layout decision
    /// of its own.
    /// </summary>
    public byte[] RenderPackPdf(IReadOnlyList<StudioPackSectionResultDto> sections, StudioPage page,
        StudioPrintRequestDto request, bool newPagePerSection)
        => _service.RenderPackPdf(sections, page, request, newPagePerSection);

    public byte[] RenderPackXlsx(IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPrintRequestDto request)
        => _service.RenderPackXlsx(sections, request);

    public byte[] RenderXlsx(StudioResultDto result, StudioPrintRequestDto request)
        => _service.RenderXlsx(result, request);
}
