/*
 * Covers the quotation lifecycle: preview the next number, create, update, read, search by date
 * range and text, cancel, and mark as converted.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IQuotationApiClient
{
    /// <summary>
    /// The preview is nullable, so there may be no number to show.
    /// </summary>
    Task<string?> PreviewNextNoAsync(CancellationToken ct = default);
    Task<QuotationResultDto> CreateAsync(SaveQuotationDto dto, CancellationToken ct = default);
    Task<QuotationResultDto> UpdateAsync(int id, SaveQuotationDto dto, CancellationToken ct = default);
    Task<QuotationResultDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<QuotationListItemDto>> SearchAsync(DateTime fromDate, DateTime toDate, string? text, CancellationToken ct = default);
    Task CancelAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Records the id of the sales invoice the quotation was converted into.
    /// </summary>
    Task MarkConvertedAsync(int id, int salesInvoiceId, CancellationToken ct = default);
}
