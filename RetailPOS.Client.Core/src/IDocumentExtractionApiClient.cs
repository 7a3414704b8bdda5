/*
 * Client contract for extracting data from a document and then handling extraction logs.
 * ExtractAsync returns a result, and logs are read as a pending-review list or one at a time by
 * id. A log can then be applied as an expense or rejected, each action taking its own DTO.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for the Document Data Extractor.
/// </summary>
public interface IDocumentExtractionApiClient
{
    Task<ExtractDocumentResultDto> ExtractAsync(ExtractDocumentRequestDto dto,
        CancellationToken ct = default);
    Task<List<DocumentExtractionLogDto>> GetPendingReviewAsync(CancellationToken ct = default);
    Task<DocumentExtractionLogDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task ApplyAsExpenseAsync(ApplyExtractionAsExpenseDto dto, CancellationToken ct = default);
    Task RejectAsync(RejectExtractionDto dto, CancellationToken ct = default);
}
