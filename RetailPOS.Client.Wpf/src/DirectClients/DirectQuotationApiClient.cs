/*
 * Passes every quotation call straight to the quotation service in process, adding no checks,
 * mapping or state, so results and exceptions reach the caller just as the service produces them.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation for the standalone desktop build: every call runs the
/// <see cref="IQuotationService"/> in the same process — no HTTP.
/// </summary>
public class DirectQuotationApiClient : IQuotationApiClient
{
    private readonly IQuotationService _service;

    public DirectQuotationApiClient(IQuotationService service)
    {
        _service = service;
    }

    public Task<string> PreviewNextNoAsync(CancellationToken ct = default)
        => _service.PreviewNextNoAsync(ct);

    public Task<QuotationResultDto> CreateAsync(SaveQuotationDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task<QuotationResultDto> UpdateAsync(int id, SaveQuotationDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task<QuotationResultDto> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    /// <summary>
    /// The service's IReadOnlyList is returned as is, with no ToList copy, because the interface's
    /// return type already matches it.
    /// </summary>
    public Task<IReadOnlyList<QuotationListItemDto>> SearchAsync(DateTime fromDate, DateTime toDate, string? text,
        CancellationToken ct = default)
        => _service.SearchAsync(fromDate, toDate, text, ct);

    public Task CancelAsync(int id, CancellationToken ct = default) => _service.CancelAsync(id, ct);

    /// <summary>
    /// Both ids reach the service unchanged; this client does not check that the quotation exists
    /// or that the sales invoice id is valid.
    /// </summary>
    public Task MarkConvertedAsync(int id, int salesInvoiceId, CancellationToken ct = default)
        => _service.MarkConvertedAsync(id, salesInvoiceId, ct);
}
