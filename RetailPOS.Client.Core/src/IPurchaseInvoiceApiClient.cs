/*
 * Creates, reads, lists, voids, replaces and searches purchase invoices, and previews the next
 * invoice number.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IPurchaseInvoiceApiClient
{
    Task<PurchaseInvoiceResultDto> CreateInvoiceAsync(CreatePurchaseInvoiceDto dto, CancellationToken ct = default);
    Task<PurchaseInvoiceResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<List<PurchaseInvoiceListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
    /// <summary>
    /// Voiding records the acting user id together with a non-nullable reason.
    /// </summary>
    Task<PurchaseInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default);
    Task<string> PreviewNextInvoiceNoAsync(CancellationToken ct = default);
    Task<List<PurchaseHistoryItemDto>> SearchHistoryAsync(DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default);
    /// <summary>
    /// Replacement takes the original invoice id plus a full create DTO; unlike voiding, the reason
    /// here is nullable.
    /// </summary>
    Task<PurchaseInvoiceResultDto> ReplaceInvoiceAsync(int originalInvoiceId, CreatePurchaseInvoiceDto replacement, int modifiedByUserId, string? reason, CancellationToken ct = default);
}
