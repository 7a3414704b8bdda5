using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Administrator-editable paper-form design templates.
/// </summary>
public interface IPaperFormService
{
    /// <summary>
    /// Ensures every known process type has at least one template seeded from its default
    /// field positions.
    /// </summary>
    Task EnsureDefaultTemplatesAsync(CancellationToken ct = default);

    /// <summary>List templates across all known process types.</summary>
    Task<IReadOnlyList<PaperFormTemplateListItemDto>> GetTemplatesAsync(CancellationToken ct = default);

    /// <summary>Get a template's full definition, or null if it doesn't exist.</summary>
    Task<PaperFormTemplateResultDto> GetTemplateByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Create or replace a template's full definition.</summary>
    Task<PaperFormTemplateResultDto> SaveTemplateAsync(SavePaperFormTemplateDto dto, CancellationToken ct = default);

    /// <summary>Activate or deactivate a template.</summary>
    Task SetTemplateActiveAsync(int id, bool isActive, CancellationToken ct = default);

    /// <summary>
    /// Known-field list for a process type.
    /// </summary>
    IReadOnlyList<AvailableFieldKeyDto> GetAvailableFieldKeys(string processType);
}
