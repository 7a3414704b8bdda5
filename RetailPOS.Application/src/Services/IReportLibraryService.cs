using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Generic, registry-driven Report Library with
/// printable Pdf, Excel, Word exports. One dynamic query per report id — replaces the
/// fixed-shape dashboard/registry services as the Reports UI's data source. Read-only:
/// every query here is a plain SELECT, no write, no audit-interceptor activity.
/// </summary>
public interface IReportLibraryService
{
    /// <summary>
    /// The available reports, grouped for the picker. A definition whose RequiredFeature
    /// the caller's plan doesn't include is omitted entirely (not shown greyed-out) —
    /// Figma Reports Hub renders only what's available.
    /// </summary>
    IReadOnlyList<ReportDefinitionDto> GetDefinitions();

    /// <summary>
    /// Runs one report by id. Unknown id -> throws ArgumentException (programming error,
    /// not user-facing). Missing required filter -> the returned result's ValidationMessage
    /// is set and Rows/Sections are empty (validation is not an exception; the Vue caller
    /// shows it without toasting).
    /// </summary>
    Task<ReportResultDto> RunAsync(string reportId, ReportParametersDto parameters, CancellationToken ct = default);

    /// <summary>Populates one picker (DD/MM/YYYY on every entry).</summary>
    Task<IReadOnlyList<ReportLookupItemDto>> GetLookupAsync(ReportFilterKind kind, CancellationToken ct = default);

    /// <summary>
    /// Renders an already-run report to a paginated PDF in the given profile. Pure
    /// in-memory rendering — no DB, so nothing to retry or roll back; the caller
    /// (ReportsController.Pdf) turns this into a download.
    /// </summary>
    byte[] RenderPdf(ReportResultDto result, ReportPrintRequestDto request);

    /// <summary>
    /// Renders an Auto Report section list — the same reports run on their
    /// saved filters — to one multi-section PDF in the given profile.
    /// </summary>
    byte[] RenderSectionsPdf(IReadOnlyList<ReportSectionDto> sections, ReportPrintRequestDto request);
}
