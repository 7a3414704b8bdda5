using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ISalesReturnApiClient"/> used by the
/// standalone desktop build. Returns are recorded against the session user (the
/// cashier physically processing the return), falling back to user 1 so the
/// Returns screen never breaks when no staff user is signed in.
/// </summary>
public class DirectSalesReturnApiClient : ISalesReturnApiClient
{
    private readonly ISalesReturnService _service;
    private readonly UserSessionService _session;

    public DirectSalesReturnApiClient(ISalesReturnService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    /// <summary>
    /// When a lookup finds no matching invoice it returns null, and that is passed through without
    /// being turned into an error.
    /// </summary>
    public Task<OriginalInvoiceLookupDto?> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default)
        => _service.LookupByInvoiceNoAsync(invoiceNo, ct);

    public Task<OriginalInvoiceLookupDto?> LookupByBarcodeAsync(string barcode, CancellationToken ct = default)
        => _service.LookupByBarcodeAsync(barcode, ct);

    /// <summary>
    /// There is no user parameter. The session user is used, or user 1 when no one is signed in, so
    /// returns made without a sign-in are recorded under user 1.
    /// </summary>
    public Task<SalesReturnResultDto> CreateReturnAsync(CreateSalesReturnDto dto, CancellationToken ct = default)
        => _service.CreateReturnAsync(dto, _session.UserId ?? 1, ct);

    public async Task<List<ReturnableInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate,
        string? searchText, CancellationToken ct = default)
        => (await _service.SearchInvoicesAsync(fromDate, toDate, searchText, ct)).ToList();
}
