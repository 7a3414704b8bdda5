using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The Report Studio designer engine — the generic successor to the fixed Report Library.
/// Its responsibility is the projection/grouping/aggregate engine ONLY: it never connects
/// a source to a filter, column or calculation name — that vocabulary lives in the
/// <see cref="StudioSourceRegistry"/> declarations, and grouping/aggregates only ever
/// reference declared fields/aggregates. Designs are the app's own JSON, never XML.
/// </summary>
public interface IReportStudioService
{
    /// <summary>The report sources + their field/filter/price dictionaries (registry → DTO).</summary>
    IReadOnlyList<StudioSourceDto> GetSources();

    /// <summary>Report Templates: ready-built layouts (source + columns + grouping + filters).</summary>
    IReadOnlyList<StudioTemplateDto> GetTemplates();

    /// <summary>
    /// Runs a design. Validates the definition (the engine is public, not just the
    /// client's), resolves the source's prices (<paramref name="context"/>'s WebPrice
    /// switch — empty PriceList returns rows without price columns), applies filters and
    /// calculations in memory, and returns the flat detail <c>rows</c> plus the
    /// <c>groupedRows</c> tree (the UI's two Result Grid modes / the PDF's detail-only
    /// vs grouped layouts).
    /// </summary>
    Task<StudioResultDto> RunAsync(StudioReportDefinition definition, StudioRunContextDto context, CancellationToken ct = default);

    /// <summary>
    /// GetLookupAsync-style formula pre-check: null when <paramref name="expression"/>
    /// compiles against <paramref name="sourceId"/>'s declared fields (prior calculations
    /// count as declared fields), otherwise the error message for the UI's red chip.
    /// Never throws — a bad expression is the user's mid-typing state, not an error.
    /// </summary>
    string? CheckExpression(string sourceId, string expression, IReadOnlyList<StudioCalculation> calculations);

    /// <summary>
    /// Sorted distinct values of one FIELD (value list filters, 2f) over the source's
    /// rows WITH the design's filters applied — the same shape the Studio's own run
    /// produces, so an IN(...) chip becomes a guaranteed-to-match checkbox again.
    /// Throws ArgumentException for an undeclared field (a programming error in
    /// app-served requests, unlike a formula the user is typing).
    /// </summary>
    Task<IReadOnlyList<string>> GetDistinctValuesAsync(StudioReportDefinition definition, string @field, StudioRunContextDto context, CancellationToken ct = default);

    // ── Design store — named, categorized, designable reports; same bridge-table
    //    pattern as the POS tile catalogue (DesignId IS CatalogueTileLayout.Id) ───

    /// <summary>Stored designs, names ascending.</summary>
    Task<IReadOnlyList<StudioDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default);

    /// <summary>Full stored design for Open; unknown id throws InvalidOperationException.</summary>
    Task<StudioDesignDto> GetDesignAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Save As when id is null/unknown (inactive rows stay in the Saved list — Save
    /// must be able to reactivate what the picker showed), otherwise Save in place.
    /// The new/previous design (and its source/result grid) are never touched.
    /// Returns the design id. Name: 1-200 chars; Folder is a category label.
    /// </summary>
    Task<int> SaveDesignAsync(int? id, string name, string folder, StudioReportDefinition definition, CancellationToken ct = default);

    /// <summary>Soft-deactivates (IsActive=false) — audited, hard-delete guard (2d).</summary>
    Task DeleteDesignAsync(int id, CancellationToken ct = default);

    /// <summary>Sets CatalogueTileLayout.IsFavorite — Favorites surface in the picker.</summary>
    Task SetFavoriteAsync(int id, bool favorite, CancellationToken ct = default);

    // ── Versioning (2g) — ModificationLog IS the history (no second audit store) ──

    /// <summary>The design's save history, newest first (the ModificationLog entity = versions).</summary>
    Task<IReadOnlyList<StudioDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Restore a historical save: its stored JSON becomes the design again. The log
    /// replay is the ACCEPTED old state; the restore itself is audited.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);

    /// <summary>
    /// One paginated PDF (Studio page profile): a user title bar, the grouped
    /// result (summary rows at every level), bordered tables + header repeat + totals.
    /// Second chart or manual grouping → the browser-print document instead.
    /// </summary>
    byte[] RenderPdf(StudioResultDto result, StudioPage page, StudioPrintRequestDto request);

    /// <summary>The same grouped grid as a single-sheet XLSX (Studio page profile).</summary>
    byte[] RenderXlsx(StudioResultDto result, StudioPrintRequestDto request);

    /// <summary>
    /// One paginated PDF for a whole Auto Report: section title, the section's
    /// KPI/AG tiles + chart, its grouped grid; each section starts on a fresh page when
    /// <paramref name="newPagePerSection"/>. Same Studio page profile / fonts / titles
    /// as the single-report PDF.
    /// </summary>
    byte[] RenderPackPdf(IReadOnlyList<StudioPackSectionResultDto> sections, StudioPage page, StudioPrintRequestDto request, bool newPagePerSection);

    /// <summary>
    /// One multi-sheet XLSX for an Auto Report: one worksheet per section
    /// (caption title above the grid), each section's own grouping/grand-totals.
    /// </summary>
    byte[] RenderPackXlsx(IReadOnlyList<StudioPackSectionResultDto> sections, StudioPrintRequestDto request);
}
