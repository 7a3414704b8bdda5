/*
 * Client calls for sales returns: find the original invoice by invoice number or barcode, or
 * search returnable invoices, then submit the return.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface ISalesReturnApiClient
{
    Task<OriginalInvoiceLookupDto?> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default);
    Task<OriginalInvoiceLookupDto?> LookupByBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<SalesReturnResultDto> CreateReturnAsync(CreateSalesReturnDto dto, CancellationToken ct = default);
    /// <summary>
    /// searchText is nullable, so a search can be limited by the date range alone.
    /// </summary>
    Task<List<ReturnableInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default);
}
