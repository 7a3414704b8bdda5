using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Configurable invoice numbering — format-string driven
/// (<c>{PREFIX}{YYYY}{YY}{MM}{DD}{NNNN}{STATION}</c>) with Reset Rule
/// (None/Daily/Monthly/FYE/Yearly). Absorbs and replaces the older per-prefix
/// <c>INumberSeriesService</c> once adopted by each document flow.
/// </summary>
public interface INumberingService
{
    /// Every <c>NumberingFormats</c> row, for the Setup screen.
    Task<List<NumberingFormatDto>> GetAllFormatsAsync(CancellationToken ct = default);

    /// <summary>
    /// Keyed by the entityType string. The same key drives PreviewNextNumberAsync and both
    /// GenerateAndConsumeNextNumberAsync overloads.
    /// </summary>
    Task<NumberingFormatDto> GetFormatAsync(string entityType, CancellationToken ct = default);

    /// <summary>
    /// A format change alters what both the preview and the next consumed number render. The
    /// counter itself is advanced only by GenerateAndConsumeNextNumberAsync, as its comment states.
    /// </summary>
    Task UpdateFormatAsync(string entityType, UpdateNumberingFormatDto dto, CancellationToken ct = default);

    /// Non-consuming preview: the number that the next
    /// <see cref="GenerateAndConsumeNextNumberAsync(string, CancellationToken)"/>
    /// for the same entityType would produce right now (based on today's date
    /// and the current period's high-water mark). Does NOT advance the
    /// counter — repeated calls return the same result until the next real
    /// save happens.
    Task<string> PreviewNextNumberAsync(string entityType, CancellationToken ct = default);

    /// Generates and permanently consumes the next number at the time of save
    /// ("generate at save time"): resolves today's reset-rule period,
    /// allocates/advances the NumberSeries high-water mark atomically
    /// (serializable), renders the format template, and returns the final
    /// string.
    Task<string> GenerateAndConsumeNextNumberAsync(string entityType, CancellationToken ct = default);

    /// Same as above, for an explicit <paramref name="asOf"/> date.
    Task<string> GenerateAndConsumeNextNumberAsync(string entityType, DateTime asOf, CancellationToken ct = default);
}
