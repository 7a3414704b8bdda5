/*
 * Outcome of an extraction: success flag, error, raw JSON, named fields and confidence.
 */
namespace RetailPOS.Application.Services;

public record RawExtractionResult(
    bool Success,
    string? ErrorMessage,
    string? RawResponseJson,
    Dictionary<string, string?> Fields,
    decimal? ConfidenceScore);
