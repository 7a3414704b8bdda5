using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Paper Invoice Designer (Bill/Challan/Order) — template folder list, single
/// template load, save, activate/deactivate, plus the static "available field
/// keys" catalog the designer's field panel renders.
/// </summary>
public interface IPaperFormService
{
    /// <summary>
    /// Seeds the three shipped PaperInvoice templates (Builtin + Standard)
    /// exactly once per (Name, Builtin=true) — mirrors
    /// <see cref="IPrintTemplateService.EnsureDefaultTemplatesAsync"/>.
    /// Fired from startup so the folder list is never first seen empty.
    /// </summary>
    Task EnsureDefaultTemplatesAsync(CancellationToken ct = default);

    /// Paper Invoice Designer folder list — all four process types (e.g. a
    /// withholding-tax-only form appears only under bill); callers filter by
    /// ProcessType client-side.
    Task<IReadOnlyList<PaperFormTemplateListItemDto>> GetTemplatesAsync(CancellationToken ct = default);

    /// Loads the full template row (Body JSON included) for the designer
    /// Custom visual editor.
    Task<PaperFormTemplateResultDto> GetTemplateByIdAsync(int id, CancellationToken ct = default);

    /// Creates when <see cref="SavePaperFormTemplateDto.TemplateId"/> is 0/null,
    /// otherwise updates in place (Builtin rows allowed as the form base —
    /// unlike WhatsApp — just not deletable).
    Task<PaperFormTemplateResultDto> SaveTemplateAsync(SavePaperFormTemplateDto dto, CancellationToken ct = default);

    /// Activation is enforced at three layers (plan): UI button set here,
    /// command-side DataErrorInfo at print time, and the print launcher
    /// silently falling back to the default Format dropdown.
    Task SetTemplateActiveAsync(int id, bool isActive, CancellationToken ct = default);

    /// Static, code-level catalog of every <c>PaperInvoiceData</c> field/table a
    /// designer can bind — group + human label + binding path. Not DB-stored;
    /// this is the single source of truth for "which fields are available".
    IReadOnlyList<AvailableFieldKeyDto> GetAvailableFieldKeys(string processType);
}
