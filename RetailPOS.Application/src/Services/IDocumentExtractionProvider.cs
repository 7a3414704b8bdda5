namespace RetailPOS.Application.Services;

/// <summary>
/// Pluggable OCR backend for document extraction. Raw only — values are returned as the
/// document printed them; interpretation lives in the extraction service.
/// </summary>
public interface IDocumentExtractionProvider
{
    string ProviderName { get; }

    /// <summary>
    /// mimeType describes imageBytes. Returned values stay as the document printed them, unparsed.
    /// </summary>
    Task<RawExtractionResult> ExtractAsync(
        byte[] imageBytes,
        string mimeType,
        string documentType,
        CancellationToken ct = default);
}
