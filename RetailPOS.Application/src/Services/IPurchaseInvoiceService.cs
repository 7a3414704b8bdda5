using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Purchase invoice lifecycle: create, read, number, void and replace. Every state change returns
/// the same PurchaseInvoiceResultDto shape.
/// </summary>
public interface IPurchaseInvoiceService
{
    Task<PurchaseInvoiceResultDto> CreateInvoiceAsync(CreatePurchaseInvoiceDto dto, CancellationToken ct = default);
    Task<PurchaseInvoiceResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// count caps the number of recent invoices returned, unlike SearchHistoryAsync, which has no
    /// cap.
    /// </summary>
    Task<IReadOnlyList<PurchaseInvoiceListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
    /// <summary>
    /// Not documented as read-only, unlike PreviewNextInvoiceNoAsync. Use the preview when a number
    /// is only being displayed.
    /// </summary>
    Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct = default);

    /// <summary>Cancels a Posted invoice: reverses its stock (deducts qty; refuses the
    /// whole operation if any received batch has since been sold) and posts a
    /// compensating supplier debit-note journal. Explicit user action only.</summary>
    Task<PurchaseInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default);

    // ── Editing Purchase Invoice — Secured Replacement Workflow ────────
    /// <summary>
    /// Previews the next auto invoice number using the same PUR-{yy}-{nnnn} logic as
    /// <see cref="CreateInvoiceAsync"/> (year = the invoice's InvoiceDate, which today's
    /// client passes as today). Read-only — consumes NO number and saves nothing. A later
    /// save passing an explicit, different number makes this preview stale; the UI caller
    /// compares against the actual saved number.
    /// </summary>
    Task<string> PreviewNextInvoiceNoAsync(CancellationToken ct = default);

    /// <summary>
    /// Invoice history (Posted + Voided only, no new
    /// status concept), newest first. Returns ALL matching invoices (no row
    /// cap). Read-only — modifies nothing.
    /// <paramref name="searchText"/> filters invoice number (contains) / supplier mobile /
    /// supplier name (both prefix) with AND across tokens, client-side via
    /// <see cref="SearchHelper"/> over the fetched in-memory list.
    /// </summary>
    Task<IReadOnlyList<PurchaseHistoryItemDto>> SearchHistoryAsync(DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default);

    /// <summary>
    /// Atomically replaces an existing Posted <see cref="PurchaseInvoice"/>:
    /// supplier-guarded + active-edit-session-guarded check → lock stock to
    /// an exact clean reversal of the original → re-create the replacement as a brand-new
    /// Posted invoice with its own new (never-reused) number → link original↔replacement
    /// → replace settlement cheques → restore stock → rebalance the supplier ledger by the
    /// NET difference. One SQLite transaction; all or nothing. Insufficient-stock
    /// replacements ARE allowed. Void-then-retype is not provided and not allowed.
    /// </summary>
    Task<PurchaseInvoiceResultDto> ReplaceInvoiceAsync(int originalInvoiceId, CreatePurchaseInvoiceDto replacement, int modifiedByUserId, string reason, CancellationToken ct = default);
}
