using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The running tab on a table: one unpaid <c>RestaurantOrder</c> collecting up KOTs from a
/// session, settled later into a single real sale.
///
/// <b>Nothing here touches stock, the customer balance, or the audit trail except
/// <see cref="SettleOrderAsync"/>.</b> Opening, adding, and sending KOTs all leave the
/// ledger clean — "no invoice, no account, no stock" is a behaviour the order layer
/// itself guarantees, not a flag for the caller to remember. Only <see cref="SettleOrderAsync"/>
/// reaches the committing method (<c>SalesService.CreateInvoiceAsync</c>), through
/// <see cref="SalesTariffHooks.PostBillingHook"/>.
/// </summary>
public interface IRestaurantOrderService
{
    /// <summary>The single open order for this table, or null.</summary>
    Task<RestaurantOrderDto?> GetOpenOrderForTableAsync(int tableId, CancellationToken ct = default);

    /// <summary>
    /// Opens an order on <paramref name="dto"/>'s table. Forced onto the half-open unique
    /// window (<c>StartedAtUtc = now</c>, <c>EndedAtUtc = now</c> on a settled order, so
    /// reopening creates a fresh window rather than colliding with the old one — Blocker A).
    /// Concurrent double-tap on one free table throws a friendly "this table already has an
    /// open order — reload" rather than a raw constraint violation (Blocker B).
    /// </summary>
    Task<RestaurantOrderDto> OpenOrderAsync(OpenRestaurantOrderDto dto, CancellationToken ct = default);

    /// <summary>
    /// Adds a line and keeps the order total and the run's KOT backlog in step — the
    /// denormalised count de-dups a new unsent line into the same open run instead of writing
    /// a duplicate backlog row.
    /// </summary>
    Task<RestaurantOrderDto> AddLineAsync(int orderId, AddRestaurantOrderLineDto dto, CancellationToken ct = default);

    /// <summary>Edits a line's quantity and/or note and recomputes the order total.</summary>
    Task<RestaurantOrderDto> UpdateLineAsync(int orderId, UpdateRestaurantOrderLineDto dto, CancellationToken ct = default);

    /// <summary>Deletes a line and recomputes the order total and backlog count.</summary>
    Task<RestaurantOrderDto> RemoveLineAsync(int orderId, int lineId, CancellationToken ct = default);

    /// <summary>Saves the delivery address, customer phone, and notes against a still-Open order.</summary>
    Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, string? deliveryAddress, string? customerPhone, string? notes, CancellationToken ct = default);

    /// <summary>Saves the order screen's details: guests, customer, delivery, rider, charges and notes.</summary>
    Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, RestaurantOrderDetailsDto details, CancellationToken ct = default);

    /// <summary>
    /// Closes the current run: next KOT number for "today", this run settled at once with
    /// that number, and a new run opened in its place for the next round ordered — all in
    /// one transaction, so an error leaves the order still Pending with nothing half-applied.
    /// Allowed on an Open or still-Pending order; warns but never blocks on a bag-on-
    /// counter order still awaiting walk-away. Returns the lines this request affected — empty
    /// when there were no unsent lines to send.
    /// </summary>
    Task<IReadOnlyList<RestaurantOrderLineDto>> SendKotAsync(int orderId, CancellationToken ct = default);

    /// <summary>
    /// Converts the <b>whole order</b> — every run, sent and unsent — into one
    /// <see cref="CreateSalesInvoiceDto"/>, carrying a dine-in table as its
    /// <see cref="PostBillingHookTariff"/> via <see cref="SalesTariffHooks.ConfigureHooks"/>
    /// — the same seam <c>SalesService.CompleteHeldOrderAsync</c> uses. Settles the order
    /// atomically: if any unsent lines remain, also sends one final KOT under the
    /// next number for "today" (reusing the run-rollover logic in <see cref="SendKotAsync"/>)
    /// before the close — a settle with unsent lines always pairs a KOT at the same instant,
    /// with no warning prompt, so the kitchen never sees an invoice whose lines were never
    /// sent. The invoice line is a single summary row
    /// ("SPECIAL ORDER") — the real per-product detail lives only on KOT slips, which is
    /// deliberate, since an invoice's purpose is to close the sale rather than itemise what
    /// the kitchen is making.
    /// </summary>
    Task<SalesInvoiceResultDto> SettleOrderAsync(SettleRestaurantOrderDto dto, CancellationToken ct = default);

    /// <summary>Cancels an unsettled order; its table goes free. Refused once settled.</summary>
    Task CancelOrderAsync(int orderId, CancellationToken ct = default);
}
