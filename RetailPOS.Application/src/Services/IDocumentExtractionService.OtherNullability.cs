using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The vendor-agnostic receipt/bill/invoice reader. Screens go through this
/// thin service (mirrors <see cref="IExpenseService"/>), which owns the
/// provider abstraction and the persistence to <c>DocumentExtractionLog</c>.
/// </summary>
public interface IDocumentExtractionService
{
    /// <summary>Extract a document image into draft expense data.</summary>
    Task<ExtractDocumentResultDto> ExtractAsync(ExtractDocumentRequestDto dto, CancellationToken ct = default);

    /// <summary>Extraction log rows still awaiting a decision.</summary>
    Task<IReadOnlyList<DocumentExtractionLogDto>> GetPendingReviewAsync(CancellationToken ct = default);

    /// <summary>One log row by id.</summary>
    Task<DocumentExtractionLogDto?> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>Confirm a pending row as applied to an expense.</summary>
    Task ApplyAsExpenseAsync(ApplyExtractionAsExpenseDto dto, CancellationToken ct = default);

    /// <summary>Reject a pending row.</summary>
    Task RejectAsync(RejectExtractionDto dto, CancellationToken ct = default);
}
