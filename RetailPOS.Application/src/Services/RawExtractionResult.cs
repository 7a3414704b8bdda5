/*
 * Carries one extraction outcome: success, error, raw JSON, fields, confidence.
 */
namespace RetailPOS.Application.Services;

public record RawExtractionResult(
    bool Success,
    string? ErrorMessage,
    string RawResponseJson,
    Dictionary<string, string> Fields,
    decimal? ConfidenceScore);
