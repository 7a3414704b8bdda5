/*
 * Routes point-of-sale calls for invoices, held orders, searches and voids to the sales service in
 * the same process. Every member forwards unchanged except voiding, which can replace the caller's
 * user id with the session's. List results are awaited and copied into new Lists. The session is
 * read at call time, so each void uses the sign-in state current at that moment.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ISalesApiClient"/> used by the
/// standalone desktop build: calls <see cref="ISalesService"/> directly instead
/// of issuing an HTTP request, and stamps the session's user onto voids when
/// one is signed in.
/// </summary>
public class DirectSalesApiClient : ISalesApiClient
{
    private readonly ISalesService _service;
    private readonly UserSessionService _session;

    public DirectSalesApiClient(ISalesService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<SalesInvoiceResultDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken ct = default)
        => _service.CreateInvoiceAsync(dto, ct);

    public Task<SalesInvoiceResultDto> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public async Task<List<HeldOrderSummaryDto>> GetHeldOrdersAsync(CancellationToken ct = default)
        => (await _service.GetHeldOrdersAsync(ct)).ToList();

    public Task<SalesInvoiceResultDto> ResumeHeldOrderAsync(int id, CancellationToken ct = default)
        => _service.ResumeHeldOrderAsync(id, ct);

    public Task<SalesInvoiceResultDto> CompleteHeldOrderAsync(int heldInvoiceId, CreateSalesInvoiceDto dto,
        CancellationToken ct = default) => _service.CompleteHeldOrderAsync(heldInvoiceId, dto, ct);

    public Task DeleteHeldOrderAsync(int id, CancellationToken ct = default)
        => _service.DeleteHeldOrderAsync(id, ct);

    public async Task<List<SalesInvoiceListItemDto>> SearchInvoicesAsync(DateTime? fromDate, DateTime? toDate,
        string? searchText, CancellationToken ct = default)
        => (await _service.SearchInvoicesAsync(fromDate, toDate, searchText, ct)).ToList();

    /// <summary>
    /// The session user wins when present, and voidedByUserId is only a fallback. With session user
    /// 7 and an argument of 3, user 7 is recorded; with no one signed in, user 3 is. There is no
    /// fallback to a fixed id here.
    /// </summary>
    public Task<SalesInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string? reason,
        CancellationToken ct = default)
        => _service.VoidInvoiceAsync(invoiceId, _session.UserId ?? voidedByUserId, reason, ct);

    public async Task<List<VoidedSaleReportItemDto>> GetVoidedSalesAsync(DateTime? fromDate, DateTime? toDate,
        CancellationToken ct = default)
        => (await _service.GetVoidedSalesAsync(fromDate, toDate, ct)).ToList();
}
