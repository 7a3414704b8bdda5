/*
 * Forwards each supplier-return call from the client interface straight to the purchase return
 * service in the same process, and keeps no state beyond its two injected dependencies. Lookups
 * and document fetches pass through unchanged, and list results are awaited and copied into new
 * List instances. Only return creation adds data the caller did not supply.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IPurchaseReturnApiClient"/> used by the
/// standalone desktop build. Returns are recorded against the session user,
/// falling back to user 1 so the return-to-supplier screen never breaks when no
/// staff user is signed in.
/// </summary>
public class DirectPurchaseReturnApiClient : IPurchaseReturnApiClient
{
    private readonly IPurchaseReturnService _service;
    private readonly UserSessionService _session;

    public DirectPurchaseReturnApiClient(IPurchaseReturnService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<OriginalPurchaseInvoiceLookupDto?> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default)
        => _service.LookupByInvoiceNoAsync(invoiceNo, ct);

    public Task<OriginalPurchaseInvoiceLookupDto?> LookupByBarcodeAsync(string barcode, CancellationToken ct = default)
        => _service.LookupByBarcodeAsync(barcode, ct);

    public async Task<List<ReturnablePurchaseInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate,
        string? searchText, CancellationToken ct = default)
        => (await _service.SearchInvoicesAsync(fromDate, toDate, searchText, ct)).ToList();

    public async Task<List<PurchaseReturnSummaryDto>> GetReturnsForInvoiceAsync(int purchaseInvoiceId,
        CancellationToken ct = default)
        => (await _service.GetReturnsForInvoiceAsync(purchaseInvoiceId, ct)).ToList();

    public Task<PurchaseReturnDocumentDto?> GetReturnDocumentAsync(int purchaseReturnId, CancellationToken ct = default)
        => _service.GetReturnDocumentAsync(purchaseReturnId, ct);

    /// <summary>
    /// The user id is read from the session at call time, not at construction, so signing in or out
    /// between calls changes whose id is recorded. A signed-in id always wins, and the DTO has no
    /// way to override it.
    /// </summary>
    public Task<PurchaseReturnResultDto> CreateReturnAsync(CreatePurchaseReturnDto dto, CancellationToken ct = default)
        => _service.CreateReturnAsync(dto, _session.UserId ?? 1, ct);
}
