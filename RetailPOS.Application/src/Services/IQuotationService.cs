using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Customer quotation numbering, save, search, cancel and conversion to a sales invoice.
/// </summary>
public interface IQuotationService
{
    /// <summary>
    /// Previews the next quotation number only. CreateAsync is where a number is actually assigned.
    /// </summary>
    Task<string> PreviewNextNoAsync(CancellationToken ct = default);
    /// <summary>
    /// Create and Update share SaveQuotationDto. Update identifies the quote by id, not by any
    /// field in the DTO.
    /// </summary>
    Task<QuotationResultDto> CreateAsync(SaveQuotationDto dto, CancellationToken ct = default);
    Task<QuotationResultDto> UpdateAsync(int id, SaveQuotationDto dto, CancellationToken ct = default);
    /// <summary>
    /// Same result DTO as create and update, so a reloaded quote matches a freshly saved one.
    /// </summary>
    Task<QuotationResultDto> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Order History: Quote No./ref, customer, mobile, valid dates
    /// (ValidFrom/ValidTo) instead of invoice date. Normal Mode only — no Barcode
    /// Mode here. <paramref name="text"/> filters quote number / reference /
    /// customer name / mobile with OR across fields, AND across tokens.
    /// </summary>
    Task<IReadOnlyList<QuotationListItemDto>> SearchAsync(DateTime fromDate, DateTime toDate, string? text, CancellationToken ct = default);

    /// <summary>
    /// BR-010 (cancel a quote). Sets CancelledAt only — never deletes (BR-012 class
    /// of rule applies to quotes too: approved/converted records are never hard
    /// deleted). Idempotent on a row already cancelled; rejects a Converted quote.
    /// A Draft or Valid quote is allowed.
    /// </summary>
    Task CancelAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// BR-021/BR-022: called by InvoiceService's own SelectedOrigin-branch
    /// transaction after it saves the Sales Invoice for a quote turned into a bill —
    /// runs INSIDE that transaction via <see cref="AppDbContext.ConnectionOverride"/>
    /// (the same pattern IOpeningBalanceService/IBackupService use, documented on
    /// AppDbContext.ConnectionOverride), so the quote's Status=Converted + link +
    /// Sales Invoice status change either all persist or all roll back with the sale.
    /// Bypasses SaveChanges/AuditInterceptor's concurrency-failure retry (BR-029),
    /// which is itself transaction-level, by calling SaveChangesAsync() directly on
    /// the passed-in AppDbContext (DbContext's own, non-retrying API).
    /// </summary>
    Task MarkConvertedAsync(int id, int salesInvoiceId, CancellationToken ct = default);
}
