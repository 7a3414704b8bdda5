using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Create and manage quotations / estimates — commercial offers an operator prints and
/// hands to a prospective customer. A quotation never touches stock, a till, a bank or
/// the audit trail.
///
/// One service, four callers — two desktops, one phone page and one restaurant waiter —
/// sharing a single implementation with no duplicated logic. The two
/// non-billing surfaces (the phone page and the waiter) are catalogue-read-only callers;
/// this service asserts nothing about where a quotation was created from.
/// </summary>
public interface IQuotationService
{
    /// <summary>
    /// The quotation number the next quotation would receive — a preview only, held for no
    /// one. Takes no transaction, so calling it and then discarding the form consumes
    /// nothing. <see cref="CreateAsync"/> sets the real number inside its own transaction,
    /// so two documents saved at the same instant cannot be issued the same number.
    /// Concurrency-safe.
    /// </summary>
    Task<string> PreviewNextNoAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates a Draft quotation. Validates, totals, and sets the real quotation number;
    /// until the header is written under an insert lock, the stored number is still the
    /// placeholder it was inserted with.
    /// </summary>
    Task<QuotationResultDto> CreateAsync(SaveQuotationDto dto, CancellationToken ct = default);

    /// <summary>
    /// Saves changes to a non-converted quotation. Editing a live quotation keeps it live
    /// (no PIN — the user just created it); editing an Expired quotation reactivates it as
    /// a new Draft and requires the Sales Return PIN, because reactivating an overdue offer
    /// is an approval action. A Converted quotation is never editable — edit the invoice
    /// that was made from it instead.
    /// </summary>
    Task<QuotationResultDto> UpdateAsync(int id, SaveQuotationDto dto, CancellationToken ct = default);

    /// <summary>The quotation with its full line set. Throws if not found.</summary>
    Task<QuotationResultDto> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>All quotations whose date falls within <paramref name="fromDate"/>..
    /// <paramref name="toDate"/> inclusive, optionally filtered by quotation number or
    /// customer name. An empty text string returns every row in the range.</summary>
    Task<IReadOnlyList<QuotationListItemDto>> SearchAsync(DateTime fromDate, DateTime toDate, string? text, CancellationToken ct = default);

    /// <summary>Cancels a Draft or Expired quotation. A Converted quotation is refused
    /// outright — cancelling it cannot undo the invoice that was already made from it.</summary>
    Task CancelAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Marks a quotation Converted, recording the sales invoice it became. Written by
    /// <c>SalesService.CreateInvoiceAsync</c> via a <see cref="PostBillingHookTariff"/>
    /// hook, inside that invoice's own transaction — this service never calls it directly.
    /// </summary>
    Task MarkConvertedAsync(int id, int salesInvoiceId, CancellationToken ct = default);
}
