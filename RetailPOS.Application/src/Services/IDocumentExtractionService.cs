using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Receipt-image extraction + log/review workflow.
/// </summary>
public interface IDocumentExtractionService
{
    /// <summary>Extracts a document image, logs it and queues it for manual review.</summary>
    Task<ExtractDocumentResultDto> ExtractAsync(ExtractDocumentRequestDto dto, CancellationToken ct = default);

    /// <summary>All log rows pending review.</summary>
    Task<IReadOnlyList<DocumentExtractionLogDto>> GetPendingReviewAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns one log row by id, in the same shape GetPendingReviewAsync lists, so a single
    /// extraction can be opened before it is applied or rejected.
    /// </summary>
    Task<DocumentExtractionLogDto> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Applies a reviewed extraction as an expense.</summary>
    Task ApplyAsExpenseAsync(ApplyExtractionAsExpenseDto dto, CancellationToken ct = default);

    /// <summary>Rejects a pending extraction.</summary>
    Task RejectAsync(RejectExtractionDto dto, CancellationToken ct = default);
}
