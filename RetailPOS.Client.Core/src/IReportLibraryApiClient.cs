using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Ready-made report library — run a built-in (or user, later) report definition against
/// real data and render it. 100%: 46 built-in definitions across 6 categories; categories/
/// columns resolved by <c>ReportFilterProvider</c>; PDF export via <see cref="RenderPdf"/>.
/// </summary>
public interface IReportLibraryApiClient
{
    /// <summary>Built-in report definitions.</summary>
    IReadOnlyList<ReportDefinitionDto> GetDefinitions();

    /// <summary>Runs <paramref name="reportId"/> with the given parameters — server stamps the branch scope and dispatches to the matching report service.</summary>
    Task<ReportResultDto> RunAsync(
        string reportId,
        ReportParametersDto parameters,
        CancellationToken ct = default);

    /// <summary>Options for a filter dropdown (<see cref="ReportFilterKind.Category"/> / <see cref="ReportFilterKind.Manufacturer"/>). Not branch-scoped (master data).</summary>
    Task<IReadOnlyList<ReportLookupItemDto>> GetLookupAsync(
        ReportFilterKind kind,
        CancellationToken ct = default);

    /// <summary>Renders an already-computed <see cref="ReportResultDto"/> to PDF — Print preview/label/thermal come later.</summary>
    byte[] RenderPdf(ReportResultDto result, ReportPrintRequestDto request);

    /// <summary>One PDF containing several ready-made-report tables — the Report Pack/Monthly Pack builder.</summary>
    byte[] RenderSectionsPdf(IReadOnlyList<ReportSectionDto> sections, ReportPrintRequestDto request);
}
