namespace RetailPOS.Application.Services;

/// <summary>A pluggable reader that turns a document image into raw extracted data.</summary>
public interface IDocumentExtractionProvider
{
    /// <summary>
    /// Identifies which reader produced a result, so extraction logs can record the source.
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// The mime type and document type travel with the raw bytes so a provider can choose how to
    /// read them.
    /// </summary>
    Task<RawExtractionResult> ExtractAsync(byte[] imageBytes, string mimeType, string documentType, CancellationToken ct = default);
}
