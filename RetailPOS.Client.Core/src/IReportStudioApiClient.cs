using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Report Studio — the custom report builder. <c>DesignerApiClient</c> implements
/// both this and the two poco shop-report print clients.
/// </summary>
public interface IReportStudioApiClient
{
    // ── R1: runner ────────────────────────────────────────────────────────

    /// <summary>Data sources (field lists, allowed filters, aggregatable fields) for the designer's field picker.</summary>
    IReadOnlyList<StudioSourceDto> GetSources();

    /// <summary>Bundled seed templates (R2) — starting points the UI copies into an unsaved in-memory report.</summary>
    IReadOnlyList<StudioTemplateDto> GetTemplates();

    /// <summary>Runs <paramref name="definition"/> (parsed JSON of <c>ReportDefinition</c>).</summary>
    Task<StudioResultDto> RunAsync(
        StudioReportDefinition definition,
        StudioRunContextDto context,
        CancellationToken ct = default);

    /// <summary>Validates a calculation expression. Returns null if valid, otherwise an error message.</summary>
    string? CheckExpression(string sourceId, string expression, IReadOnlyList<StudioCalculation> calculations);

    /// <summary>Distinct string values of <paramref name="field"/> from the filtered result — serves
    /// the string multi-select control (R8). Lighter than <see cref="RunAsync"/>: supplies the
    /// field as the group field, no aggregates, no sorting, at most <c>MaxGroups</c> (1000) values.</summary>
    Task<IReadOnlyList<string>> GetDistinctValuesAsync(
        StudioReportDefinition definition,
        string field,
        StudioRunContextDto context,
        CancellationToken ct = default);

    // ── R4: design save/load ─────────────────────────────────────────────────

    Task<IReadOnlyList<StudioDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default);

    /// <summary>
    /// Null when no design has the id.
    /// </summary>
    Task<StudioDesignDto?> GetDesignAsync(int id, CancellationToken ct = default);

    /// <summary>Creates (<paramref name="id"/> null) or updates in place — version increments on update.</summary>
    Task<int> SaveDesignAsync(
        int? id, string name, string? folder,
        StudioReportDefinition definition,
        CancellationToken ct = default);

    /// <summary>
    /// Removes one saved design by id.
    /// </summary>
    Task DeleteDesignAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Marks or unmarks the design as a favourite.
    /// </summary>
    Task SetFavoriteAsync(int id, bool favorite, CancellationToken ct = default);

    /// <summary>
    /// Earlier saved versions of one design, for choosing one to restore.
    /// </summary>
    Task<IReadOnlyList<StudioDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Version must come from GetHistoryAsync for the same id.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);

    // ── Print / export ───────────────────────────────────────────────────────

    /// <summary>Renders a run result to PDF. <paramref name="page"/> supplies header/fixed-columns.</summary>
    byte[] RenderPdf(StudioResultDto result, StudioPage page, StudioPrintRequestDto request);

    /// <summary>Renders a whole pack — grouped sections → one PDF. <paramref name="newPagePerSection"/> = monthly pack (each section on its own page).</summary>
    byte[] RenderPackPdf(
        IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPage page,
        StudioPrintRequestDto request,
        bool newPagePerSection);

    /// <summary>Renders a whole pack as XLSX — one worksheet per section (grouped rows keep their group), never split across sheets.</summary>
    byte[] RenderPackXlsx(
        IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPrintRequestDto request);

    /// <summary>Renders a run result to XLSX (ClosedXML) — live cell formulas for SUM/AVG/COUNT columns.</summary>
    byte[] RenderXlsx(StudioResultDto result, StudioPrintRequestDto request);
}
