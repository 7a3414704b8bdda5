using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Document numbering. Formats are configured by administrators rather than
/// hardcoded.
/// </summary>
public interface INumberingService
{
    /// <summary>
    /// Returns the configured format for every numbered-document kind — the
    /// configuration screen reads this.
    /// </summary>
    Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the configured format for one kind.
    /// </summary>
    Task<NumberingFormatDto> GetFormatAsync(string entityType, CancellationToken ct = default);

    /// <summary>
    /// Creates or updates the format for an entity type.
    /// </summary>
    Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default);

    /// <summary>
    /// Builds the number that would be issued next without advancing the counter — the design
    /// doc 31.9 "Preview" button.
    /// </summary>
    Task<string> PreviewNextNumberAsync(string entityType, CancellationToken ct = default);

    /// <summary>
    /// Issues the next number for the given entity type and advances the counter.
    /// </summary>
    Task<string> GenerateAndConsumeNextNumberAsync(string entityType, CancellationToken ct = default);
}
