using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Sales invoices, held bills and voids; every other committed sale goes through
/// CreateInvoiceAsync.
/// </summary>
public interface ISalesService
{
    /// <summary>
    /// The single committing path for a sale: restaurant settle, quotation conversion and
    /// held-order completion all come through here.
    /// </summary>
    Task<SalesInvoiceResultDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken ct = default);

    /// <summary>
    /// The saved invoice with its lines for the given id.
    /// </summary>
    Task<SalesInvoiceResultDto> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Held bills that have not yet been completed or deleted.
    /// </summary>
    Task<IReadOnlyList<HeldOrderSummaryDto>> GetHeldOrdersAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns a held bill for further editing; this makes no invoice, since only
    /// CompleteHeldOrderAsync commits one.
    /// </summary>
    Task<SalesInvoiceResultDto> ResumeHeldOrderAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Persists an already-finalised Hold order as a real, committed invoice — returning what
    /// <see cref="CreateInvoiceAsync"/> returns — and only then clears the Hold row. The single
    /// composite used by POS: the cashier's pay is one transaction whose
    /// invoice lands through <see cref="CreateInvoiceAsync"/> exactly like a direct sale (real
    /// security token, WhatsApp eligibility), and the hold disappears only once that
    /// has committed. Never captures a receipt bitmap, never logs audit, never prints or taps the
    /// drawer — those stay the client's job, exactly as for any other invoice.
    /// </summary>
    Task<SalesInvoiceResultDto> CompleteHeldOrderAsync(int heldInvoiceId, CreateSalesInvoiceDto dto, CancellationToken ct = default);

    /// <summary>
    /// Discards a held bill; because a hold has not been committed, there is no stock or balance to
    /// reverse.
    /// </summary>
    Task DeleteHeldOrderAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Generates the next invoice number for today's date-based sequence, using a
    /// SERIALIZABLE transaction for concurrency safety.
    /// </summary>
    Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists invoices, with both date bounds optional; a null bound leaves that side of the range
    /// open.
    /// </summary>
    Task<IReadOnlyList<SalesInvoiceListItemDto>> SearchInvoicesAsync(DateTime? fromDate, DateTime? toDate, string? searchText, CancellationToken ct = default);

    /// <summary>
    /// Voids an entire sales invoice atomically: reverses every real-stock, batch-stock, and
    /// customer-balance movement it created, stamps it voided, and writes one audit row — all
    /// inside a single serializable transaction, so an error anywhere stamps nothing.
    /// Locks its own window to <see cref="Domain.Enums.InvoiceType.Sales"/> at the
    /// query level; a <c>SalesReturn</c> is the only thing that ever voids a row of another
    /// type. Returns <see cref="SalesInvoiceResultDto.Blocked"/> when an unsent return or a
    /// kitchen/order run would make voiding unsafe — identical to Hold/cancel.
    /// </summary>
    Task<SalesInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default);

    /// <summary>
    /// Voided sales invoices in a date range (inclusive, both bounds optional) with each one's
    /// reason, original total, and who voided it — the dedicated Voided Sales Report.
    /// Read-only; no transaction, no window, no audit.
    /// </summary>
    Task<IReadOnlyList<VoidedSaleReportItemDto>> GetVoidedSalesAsync(DateTime? fromDate, DateTime? toDate, CancellationToken ct = default);
}
