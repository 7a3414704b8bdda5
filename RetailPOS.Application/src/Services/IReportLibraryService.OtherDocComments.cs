using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The report library: every on-screen report with Print and Export PDF to hand.
/// Definitions are static code — each report's figures come from queries this codebase
/// already trusts.
///
/// <para><c>RetailPOS.WPF/Reporting/IReportPageService.cs</c> is the contract the rest of
/// the WPF project calls; its <c>ReportPageResult</c> and per-report result classes are
/// populated in terms of these DTOs.</para>
/// </summary>
public interface IReportLibraryService
{
    /// <summary>
    /// The fixed set of reports the library offers; definitions live in code, so this list changes
    /// only with the code and needs no database read.
    /// </summary>
    IReadOnlyList<ReportDefinitionDto> GetDefinitions();

    /// <summary>Runs one report. A report that fails returns a friendly <see cref="ReportResultDto.Error"/>
    /// — it never throws and never takes the library down.</summary>
    Task<ReportResultDto> RunAsync(string reportId, ReportParametersDto parameters, CancellationToken ct = default);

    /// <summary>The programmatic source for autocomplete / filter pickers / summary rows.</summary>
    Task<IReadOnlyList<ReportLookupItemDto>> GetLookupAsync(ReportFilterKind kind, CancellationToken ct = default);

    /// <summary>
    /// Turns a report result that has already been run into PDF bytes; the caller chooses where
    /// they go, whether to a printer, a file or a message.
    /// </summary>
    byte[] RenderPdf(ReportResultDto result, ReportPrintRequestDto request);

    /// <summary>Every table of a multi-section report, stacked into one document.</summary>
    byte[] RenderSectionsPdf(IReadOnlyList<ReportSectionDto> sections, ReportPrintRequestDto request);
}
