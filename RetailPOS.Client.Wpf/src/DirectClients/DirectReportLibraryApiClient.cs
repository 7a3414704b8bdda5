using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IReportLibraryApiClient"/> for the
/// standalone desktop build. Calls <see cref="IReportLibraryService"/> directly
/// instead of making an HTTP request — reports keep working with no web server
/// and no network round-trip.
/// </summary>
public class DirectReportLibraryApiClient : IReportLibraryApiClient
{
    private readonly IReportLibraryService _service;

    public DirectReportLibraryApiClient(IReportLibraryService service)
    {
        _service = service;
    }

    /// <summary>
    /// Definitions, PDF rendering and the other synchronous members run on the calling thread, so a
    /// slow render blocks the UI thread when it is called from there.
    /// </summary>
    public IReadOnlyList<ReportDefinitionDto> GetDefinitions() => _service.GetDefinitions();

    public Task<ReportResultDto> RunAsync(string reportId, ReportParametersDto parameters, CancellationToken ct = default)
        => _service.RunAsync(reportId, parameters, ct);

    public Task<IReadOnlyList<ReportLookupItemDto>> GetLookupAsync(ReportFilterKind kind, CancellationToken ct = default)
        => _service.GetLookupAsync(kind, ct);

    /// <summary>
    /// The bytes are returned as a whole document in memory, and the caller decides whether to save
    /// or print them.
    /// </summary>
    public byte[] RenderPdf(ReportResultDto result, ReportPrintRequestDto request)
        => _service.RenderPdf(result, request);

    public byte[] RenderSectionsPdf(IReadOnlyList<ReportSectionDto> sections, ReportPrintRequestDto request)
        => _service.RenderSectionsPdf(sections, request);
}
