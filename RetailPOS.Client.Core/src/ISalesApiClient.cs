/*
 * Sales invoice calls: create, read, handle held orders, search, void, and a voided-sales report.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface ISalesApiClient
{
    Task<SalesInvoiceResultDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken ct = default);
    Task<SalesInvoiceResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<List<HeldOrderSummaryDto>> GetHeldOrdersAsync(CancellationToken ct = default);
    Task<SalesInvoiceResultDto> ResumeHeldOrderAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Takes the held invoice id plus a full create DTO for the completed sale.
    /// </summary>
    Task<SalesInvoiceResultDto> CompleteHeldOrderAsync(int heldInvoiceId, CreateSalesInvoiceDto dto, CancellationToken ct = default);
    Task DeleteHeldOrderAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Both dates are nullable, so either end of the range may be omitted.
    /// </summary>
    Task<List<SalesInvoiceListItemDto>> SearchInvoicesAsync(DateTime? fromDate, DateTime? toDate, string? searchText, CancellationToken ct = default);
    /// <summary>
    /// As with purchase invoices, voiding needs the acting user id and a reason.
    /// </summary>
    Task<SalesInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default);
    Task<List<VoidedSaleReportItemDto>> GetVoidedSalesAsync(DateTime? fromDate, DateTime? toDate, CancellationToken ct = default);
}
