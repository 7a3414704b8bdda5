using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The brain behind Report Studio: runs a <see cref="StudioReportDefinition"/> against
/// one of a fixed set of source adapters, builds the result grid / summary rows / chart,
/// and stores presentable designs.
///
/// One implementation, called from the WPF app and the Android API alike.
/// There is no client-side design logic — a design saved from the phone draws on
/// the desktop, and vice versa, because both surfaces run this same service.
/// </summary>
public interface IReportStudioService
{
    /// <summary>The fixed source catalogue the studio draws on — never a table of strings.</summary>
    IReadOnlyList<StudioSourceDto> GetSources();

    /// <summary>The starter templates the shelf offers "Use template" from.</summary>
    IReadOnlyList<StudioTemplateDto> GetTemplates();

    /// <summary>
    /// Runs a definition and returns its result. Never throws: a source that fails (a bad
    /// SQL step, an unknown field the whitelist does not carry) comes back as an
    /// <see cref="StudioResultDto.Error"/> the caller shows inline — a reporting tool must
    /// not take the screen down.
    /// </summary>
    Task<StudioResultDto> RunAsync(StudioReportDefinition definition, StudioRunContextDto context, CancellationToken ct = default);

    /// <summary>
    /// Validates a calculated field's expression against a source's golden set without
    /// persisting it. Returns null when the expression is sound, or a human-readable
    /// message naming the offending token — the same whitelist <c>RunAsync</c> uses, so a
    /// check that passes here cannot fail when the report actually runs.
    /// </summary>
    string? CheckExpression(string sourceId, string expression, IReadOnlyList<StudioCalculation> calculations);

    /// <summary>The distinct, non-null values a field actually holds across the result the
    /// definition produces — feeds the filter pane's value dropdown. Reuses RunAsync's own
    /// projection, so the list is of real data, not a guessed lookup table.</summary>
    Task<IReadOnlyList<string>> GetDistinctValuesAsync(StudioReportDefinition definition, string field, StudioRunContextDto context, CancellationToken ct = default);

    /// <summary>
    /// Saved studio designs for the shelf; any design can be opened on either the desktop or the
    /// phone.
    /// </summary>
    Task<IReadOnlyList<StudioDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default);
    /// <summary>
    /// The full saved design, including its definition, for the given id.
    /// </summary>
    Task<StudioDesignDto> GetDesignAsync(int id, CancellationToken ct = default);
    /// <summary>Create (id null) or update. A function's <c>FunctionCode</c> must not collide
    /// with a seeded one, nor with another design being saved at the same time.</summary>
    Task<int> SaveDesignAsync(int? id, string name, string? folder, StudioReportDefinition definition, CancellationToken ct = default);
    /// <summary>
    /// Deletes one saved design; no other design is affected.
    /// </summary>
    Task DeleteDesignAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Sets or clears the favourite mark on a design; setting it to a value it already has is
    /// harmless.
    /// </summary>
    Task SetFavoriteAsync(int id, bool favorite, CancellationToken ct = default);
    /// <summary>
    /// The saved versions of a design, which RestoreVersionAsync can restore by version number.
    /// </summary>
    Task<IReadOnlyList<StudioDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Makes an earlier saved version of the design current again; the version must be one that
    /// GetHistoryAsync lists for this id.
    /// </summary>
    Task RestoreVersionAsync(int id, int version, CancellationToken ct = default);

    /// <summary>
    /// Renders a result that has already been run; RunAsync reports a failed run through Error
    /// rather than throwing, so check Error before rendering.
    /// </summary>
    byte[] RenderPdf(StudioResultDto result, StudioPage page, StudioPrintRequestDto request);
    byte[] RenderXlsx(StudioResultDto result, StudioPrintRequestDto request);
    /// <summary>One multi-section document, stacked with a page break between sections — the
    /// printable form of a studio history pack.</summary>
    byte[] RenderPackPdf(IReadOnlyList<StudioPackSectionResultDto> sections, StudioPage page, StudioPrintRequestDto request, bool newPagePerSection);
    /// <summary>
    /// The spreadsheet form of a history pack, holding the same sections as RenderPackPdf.
    /// </summary>
    byte[] RenderPackXlsx(IReadOnlyList<StudioPackSectionResultDto> sections, StudioPrintRequestDto request);
}
