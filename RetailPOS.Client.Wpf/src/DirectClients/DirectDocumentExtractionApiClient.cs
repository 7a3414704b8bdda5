/*
 * Passes each document-extraction call straight to the matching service method with the same
 * arguments and token. Only the review-queue query is awaited, so its result can be copied into a
 * List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Direct <see cref="IDocumentExtractionApiClient"/> — forwards document
/// extraction, the review queue, and apply/reject to
/// <see cref="IDocumentExtractionService"/> in-process.</summary>
public class DirectDocumentExtractionApiClient : IDocumentExtractionApiClient
{
    private readonly IDocumentExtractionService _service;
    public DirectDocumentExtractionApiClient(IDocumentExtractionService service) { _service = service; }

    /// <summary>
    /// Returns the service's task directly, so any exception appears when the caller awaits it.
    /// </summary>
    public Task<ExtractDocumentResultDto> ExtractAsync(ExtractDocumentRequestDto dto, CancellationToken ct = default)
        => _service.ExtractAsync(dto, ct);

    /// <summary>
    /// The pending-review items are copied into a new List that the caller owns.
    /// </summary>
    public async Task<List<DocumentExtractionLogDto>> GetPendingReviewAsync(CancellationToken ct = default)
        => (await _service.GetPendingReviewAsync(ct)).ToList();

    public Task<DocumentExtractionLogDto> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public Task ApplyAsExpenseAsync(ApplyExtractionAsExpenseDto dto, CancellationToken ct = default)
        => _service.ApplyAsExpenseAsync(dto, ct);

    public Task RejectAsync(RejectExtractionDto dto, CancellationToken ct = default)
        => _service.RejectAsync(dto, ct);
}
