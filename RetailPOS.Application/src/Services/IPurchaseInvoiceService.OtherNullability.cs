using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Purchase invoice posting.
/// </summary>
public interface IPurchaseInvoiceService
{
    /// <summary>
    /// Posts a purchase invoice. VoidInvoiceAsync and ReplaceInvoiceAsync act on the invoice posted
    /// here.
    /// </summary>
    Task<PurchaseInvoiceResultDto> CreateInvoiceAsync(CreatePurchaseInvoiceDto dto, CancellationToken ct = default);
    /// <summary>
    /// Loads one purchase invoice by id.
    /// </summary>
    Task<PurchaseInvoiceResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// count sets how many of the most recent invoices come back.
    /// </summary>
    Task<IReadOnlyList<PurchaseInvoiceListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
    /// <summary>
    /// Issues the next invoice number. PreviewNextInvoiceNoAsync is the non-consuming counterpart,
    /// so use that one for display and keep this one for numbers that will actually be saved.
    /// </summary>
    Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct = default);

    /// <summary>
    /// Voids a saved invoice — the inverse of CreateInvoiceAsync.
    /// </summary>
    Task<PurchaseInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default);

    /// <summary>Next invoice number without consuming it.</summary>
    Task<string> PreviewNextInvoiceNoAsync(CancellationToken ct = default);

    /// <summary>
    /// Purchase history search for a date range. <paramref name="searchText"/> filters the
    /// invoices.
    /// </summary>
    Task<IReadOnlyList<PurchaseHistoryItemDto>> SearchHistoryAsync(DateTime fromDate, DateTime toDate, string searchText, CancellationToken ct = default);

    /// <summary>
    /// Replaces a purchase invoice with a new one.
    /// </summary>
    Task<PurchaseInvoiceResultDto> ReplaceInvoiceAsync(int originalInvoiceId, CreatePurchaseInvoiceDto replacement, int modifiedByUserId, string reason, CancellationToken ct = default);
}
